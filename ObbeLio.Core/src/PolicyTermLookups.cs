/*
 * Records carry lookup lists: components, earning codes, deduction codes and, when supplied,
 * pension schemes.
 */
namespace ObbeLio.Core;

public sealed record PolicyTermComponent(long Id, string Name, string Type)
{
    /// <summary>
    /// The text form is just the Name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record PolicyTermLookups(
    IReadOnlyList<PolicyTermComponent> Components,
    IReadOnlyList<string> EarningCodes,
    IReadOnlyList<string> DeductionCodes,
    IReadOnlyList<PensionSchemeChoice>? PensionSchemes = null);
