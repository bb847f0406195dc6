/*
 * Immutable records for knowledge articles and for leave people, choices, policies and accounts.
 * The leave person, choice and policy records override ToString to return Name, so any list that
 * renders items through ToString shows the name.
 */
#pragma warning disable CA1050
namespace ObbeLio.Core;

public sealed record KnowledgeArticleList(IReadOnlyList<KnowledgeArticleSummary> Articles);

/// <summary>
/// Body and Steps default to null, so a section may carry text, a step list, both or neither.
/// </summary>
public sealed record KnowledgeSection(string Title, string? Body = null, IReadOnlyList<string>? Steps = null);

public sealed record KnowledgeArticle(string Key, string Title, string Category, string Summary, IReadOnlyList<KnowledgeSection> Sections);

public sealed record LeavePerson(long Id, string Name, string Code)
{
    public override string ToString() => Name;
}

public sealed record LeaveChoice(long Id, string Name)
{
    public override string ToString() => Name;

    /// <summary>
    /// The name as a picker shows it; the pay-item leave-card picker binds DisplayMemberPath to it.
    /// </summary>
    public string Label => Name;
}

public sealed record LeavePolicyChoice(string Key, string Name)
{
    public override string ToString() => Name;
}

public sealed record LeavePolicyChoices(IReadOnlyList<LeavePolicyChoice> Policies);

public sealed record LeaveAccountRow(
    long Id,
    long EmployeeId,
    string Type,
    string PolicyKey,
    string OpenedOn,
    int Revision,
    bool Active,
    string? AccruedUntil,
    string? ErrorCode);
