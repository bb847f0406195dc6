/*
 * Immutable records holding what a command view is built from: the company and actor, branch,
 * currency and period choices, the sections to show and the actions offered; records compare by
 * value.
 */
namespace ObbeLio.Core;

public sealed record CommandSectionDefinition(
    string Key,
    string Title);

public sealed record CommandAction(
    string Key,
    string Label,
    string Kind,
    string Area,
    string Resource,
    string WebPath);

/// <summary>
/// BranchId is nullable, so a context may have no branch set; AsOf is held as a string.
/// </summary>
public sealed record CommandContext(
    int Version,
    long CompanyId,
    string CompanyName,
    long ActorId,
    string Greeting,
    string Focus,
    string ScopeLabel,
    long? BranchId,
    IReadOnlyList<CommandOption> Branches,
    bool CanSelectAllBranches,
    string Currency,
    IReadOnlyList<string> Currencies,
    CommandPeriod Period,
    IReadOnlyList<CommandOption> Periods,
    IReadOnlyList<CommandSectionDefinition> Sections,
    IReadOnlyList<CommandAction> Actions,
    IReadOnlyList<string> Notes,
    string AsOf);
