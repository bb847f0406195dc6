/*
 * Defines immutable records for an employment case, its event history, a detail view and a review
 * payload, plus helpers that turn case data into display text. Kind maps kind or action codes to
 * readable labels, and Summary formats whichever known keys appear in a JSON terms object as
 * label/value pairs.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ObbeLio.Core;

public sealed record EmploymentCaseData(
    long CaseId,
    long EmployeeId,
    string Kind,
    string Status,
    int Revision,
    string StartsOn,
    string DueOn,
    long ManagerId,
    long PackVersionId,
    string LastReason,
    JsonElement Terms,
    int ExtensionsMonths);

public sealed record EmploymentCaseEvent(int Sequence, string Action, string EffectiveOn, long ActorId, string Reason);

public sealed record EmploymentDetail(
    EmploymentCaseData Case,
    IReadOnlyList<EmploymentCaseEvent> History,
    JsonElement Employee,
    bool CanManage = false);

public sealed record EmploymentReview(
    string Revision,
    JsonElement Terms,
    long EmployeeId,
    long PackVersionId,
    long ManagerId);

public static class EmploymentLabels
{
    /// <summary>
    /// A kind and its matching action name share one label; unknown values fall back to spaces for
    /// underscores, so "early_exit" becomes "early exit".
    /// </summary>
    public static string Kind(string value) => value switch
    {
        "probation" or "start_probation" => "Probation",
        "notice" or "record_notice" => "Notice",
        "retirement" or "record_retirement" => "Retirement forecast",
        _ => value.Replace('_', ' '),
    };

    public static IReadOnlyList<(string Label, string Value)> Summary(JsonElement terms)
    {
        // Only keys in this table are shown; any other property in the terms object is ignored.
        var names = new Dictionary<string, string>
        {
            ["enabled"] = "Applies",
            ["start"] = "Starts",
            ["last_probation_date"] = "Probation through",
            ["initial_months"] = "Initial months",
            ["maximum_extension_months"] = "Maximum extension months",
            ["given_on"] = "Notice given",
            ["count_from"] = "Notice counts from",
            ["required_last_day"] = "Required notice through",
            ["last_day"] = "Last working date",
            ["shortfall_days"] = "Unserved notice days",
            ["length"] = "Required notice",
            ["unit"] = "Notice unit",
            ["early_date"] = "Early retirement date",
            ["normal_date"] = "Normal retirement date",
            ["late_date"] = "Late retirement date"
        };
        var pairs = new List<(string, string)>();
        // Returning early for nulls, arrays or a default element avoids TryGetProperty, which
        // throws on non-object values.
        if (terms.ValueKind != JsonValueKind.Object) return pairs;
        foreach (var (key, label) in names)
        {
            if (!terms.TryGetProperty(key, out var value)) continue;
            // Booleans become Yes/No, strings lose their quotes, and numbers or nested values keep
            // their raw JSON text, so 3 stays "3".
            var text = value.ValueKind switch
            {
                JsonValueKind.True => "Yes",
                JsonValueKind.False => "No",
                JsonValueKind.String => value.GetString() ?? "",
                _ => value.ToString()
            };
            pairs.Add((label, text));
        }
        return pairs;
    }
}
