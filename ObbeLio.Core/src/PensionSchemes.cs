/*
 * Describes the guided fields for pension scheme terms and converts their values between stored
 * JSON and edited text. Fields picks one fixed field list, either for a member's enrolment or for
 * a scheme's own definition. Label turns stored choice keys into display wording. Text reads a
 * stored JSON value for display, and Number turns edited text back into a value; both pass numeric
 * work to PolicyTermValues. Duration accepts a typed duration and returns it in ISO 8601 form, or
 * rejects it.
 */
using System.Text.Json;

namespace ObbeLio.Core;

/// One enrolment option, presented by name and code.
public sealed record PensionSchemeChoice(string Code, string Name) { public override string ToString() => Name; }

/// A guided scheme-term control: field key, label, kind, optional choices and decimal scale.
public sealed record PensionTermControl(string Key, string Label, string Kind, string[]? Choices = null, int Scale = 0);

public static class PensionTermControls
{
    /// <summary>
    /// A true membership flag gives the three enrolment fields, and false gives the
    /// scheme-definition fields. Each "choice" field lists the stored keys that Label can show, and
    /// Scale 2 marks the money amounts.
    /// </summary>
    public static IReadOnlyList<PensionTermControl> Fields(bool membership) => membership
        ? [
            new PensionTermControl("scheme_code", "Scheme", "scheme"),
            new PensionTermControl("enrolled", "Enrolled", "boolean"),
            new PensionTermControl("member_reference", "Member / enrolment reference", "text"),
        ]
        : [
            new PensionTermControl("code", "Scheme code", "text"),
            new PensionTermControl("name", "Scheme name", "text"),
            new PensionTermControl("provider_reference", "Provider agreement reference", "text"),
            new PensionTermControl("basis", "Pensionable pay", "choice", ["basic_pay", "contractual_gross", "listed_earnings"]),
            new PensionTermControl("earning_codes", "Pensionable earnings", "codes"),
            new PensionTermControl("employer_earning_code", "Employer contribution classification", "earning"),
            new PensionTermControl("employee_strategy", "Employee contribution", "choice", ["percentage", "fixed"]),
            new PensionTermControl("employee_value", "Employee value (% or ZMW)", "number", Scale: 2),
            new PensionTermControl("employee_cap_minor", "Employee cap · ZMW (optional)", "optional_number", Scale: 2),
            new PensionTermControl("employer_strategy", "Employer contribution", "choice", ["percentage", "fixed"]),
            new PensionTermControl("employer_value", "Employer value (% or ZMW)", "number", Scale: 2),
            new PensionTermControl("employer_cap_minor", "Employer cap · ZMW (optional)", "optional_number", Scale: 2),
            new PensionTermControl("fixed_proration", "Fixed amount when employment covers part of month", "choice", ["full_period", "employment_days"]),
            new PensionTermControl("priority", "Deduction priority", "number"),
        ];

    /// <summary>
    /// Any key not listed here shows with its underscores turned into spaces, so "scheme_code"
    /// shows as "scheme code".
    /// </summary>
    public static string Label(string key) => key switch
    {
        "basic_pay" => "Basic pay",
        "contractual_gross" => "Contractual gross pay",
        "listed_earnings" => "Selected earning definitions",
        "full_period" => "Full agreed monthly amount",
        "employment_days" => "Prorate by employment days",
        "percentage" => "Percentage",
        "fixed" => "Fixed amount",
        _ => key.Replace('_', ' '),
    };

    /// <summary>
    /// A missing row, a missing property or a JSON null all show as "". Number fields with Scale 2
    /// display as "money_minor", and other number fields display as "integer". Fields of any other
    /// kind show only JSON strings, so a JSON boolean such as "enrolled" shows as "".
    /// </summary>
    public static string Text(JsonElement? row, PensionTermControl field) => row is { } json && json.TryGetProperty(field.Key, out var value) && value.ValueKind != JsonValueKind.Null
        ? field.Kind is "number" or "optional_number" ? PolicyTermValues.Display(value, field.Scale == 2 ? "money_minor" : "integer") : value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : ""
        : "";

    /// <summary>
    /// Only an "optional_number" may be left blank, which becomes null; all other text is parsed at
    /// the field's scale.
    /// </summary>
    public static object? Number(string text, PensionTermControl field) => field.Kind == "optional_number" && string.IsNullOrWhiteSpace(text) ? null : PolicyTermValues.Number(text, field.Scale);

    /// <summary>
    /// Reads a duration fact, a whole number of days, weeks, months or years written as "6 months"
    /// or "P6M", as its ISO 8601 text ("P6M"). A blank text is null unless the duration is required.
    /// </summary>
    public static string? Duration(string text, bool required)
    {
        // Trimming first stops surrounding spaces from failing the anchored pattern, and it makes
        // whitespace-only text count as blank.
        text = text.Trim();
        if (text.Length == 0) return required ? throw new ArgumentException("Give the duration, such as 6 months.") : null;
        // The pattern takes "P" with one unit letter, or a number and a unit word with an optional
        // "s", in any case. The number has one to four digits and no leading zero, so "0 months",
        // "10000 days" and "P1Y6M" are all rejected.
        var match = System.Text.RegularExpressions.Regex.Match(text, @"^(?:P([1-9][0-9]{0,3})([DWMY])|([1-9][0-9]{0,3}) *(day|week|month|year)s?)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success) throw new ArgumentException("Write the duration as a whole number of days, weeks, months or years, such as 6 months.");
        // "p6m" matches the ISO form and becomes "P6M". "12 Weeks" matches the word form, and the
        // first letter of its unit gives "P12W".
        return match.Groups[1].Success ? "P" + match.Groups[1].Value + match.Groups[2].Value.ToUpperInvariant() : "P" + match.Groups[3].Value + char.ToUpperInvariant(match.Groups[4].Value[0]);
    }
}
