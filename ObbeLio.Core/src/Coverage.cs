/*
 * Models coverage rules and their fact values, and converts those values between JSON elements,
 * editable text and typed objects. Text renders a stored value for editing, Read parses edited
 * text back into a boolean, number, string or string array by fact type, and Type picks a type
 * from the JSON kind alone. SharedFacts merges the facts of several rules into one default set,
 * keeping only the keys whose values agree.
 */
using System.Text.Json;

namespace ObbeLio.Core;

public sealed record CoverageRule(
	string Key, string Title, string Scope, string Decision, long? ActiveId,
	IReadOnlyList<string> RequiredFacts, JsonElement Facts, string Summary, string Revision,
	IReadOnlyList<CoverageHistory> History, JsonElement Sources,
	IReadOnlyList<CoverageFactField>? FactFields = null);

public sealed record CoverageWorkspace(
	long PackVersionId, string Date, string Category, long? EmployeeId, bool CanManage,
	IReadOnlyList<CoverageRule> Items, int Unknown);

public sealed record CoverageFactType(string Key, string Label)
{
	/// <summary>
	/// Returning Label means anything that formats a CoverageFactType through ToString, such as a
	/// bound picker list, shows the readable label instead of the record's default text.
	/// </summary>
	public override string ToString() => Label;
}

public static class CoverageFactValues
{
	public static readonly CoverageFactType[] Types =
	[
		new("text", "Text"), new("boolean", "Yes or no"), new("integer", "Whole number"),
		new("money_minor", "Amount (ZMW)"), new("references", "Reference list")
	];

	/// <summary>
	/// The type comes from the JSON kind only, so a stored money amount, being a number, comes back
	/// as "integer", and strings, null and any other kind fall to "text".
	/// </summary>
	public static string Type(JsonElement value) => value.ValueKind switch
	{
		JsonValueKind.True or JsonValueKind.False => "boolean",
		JsonValueKind.Number => "integer",
		JsonValueKind.Array => "references",
		_ => "text"
	};

	/// <summary>
	/// Rules are searched in order and the first field with the key wins; a rule whose FactFields
	/// is null contributes nothing.
	/// </summary>
	public static CoverageFactField? Field(IEnumerable<CoverageRule> rules, string key) =>
		rules.SelectMany(r => r.FactFields ?? Array.Empty<CoverageFactField>())
			.FirstOrDefault(f => f.Key == key);

	/// <summary>
	/// Money is stored in minor units and divided by 100 with two decimals, so 12345 shows as
	/// "123.45"; arrays are joined with newlines, which Read splits apart again.
	/// </summary>
	public static string Text(JsonElement value, string? type = null) =>
		type == "money_minor" && value.ValueKind == JsonValueKind.Number
			? (value.GetInt64() / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
			: value.ValueKind switch
			{
				JsonValueKind.String => value.GetString() ?? "",
				JsonValueKind.True => "true",
				JsonValueKind.False => "false",
				JsonValueKind.Number => value.GetInt64().ToString(System.Globalization.CultureInfo.InvariantCulture),
				JsonValueKind.Array => string.Join(Environment.NewLine,
					value.EnumerateArray().Select(v => v.GetString())),
				_ => ""
			};

	/// <summary>Reads one authored fact value; the validator reports any legacy type mismatch.</summary>
	public static object Read(string type, string text)
	{
		text = text.Trim();
		if (text.Length == 0)
			throw new ArgumentException("Complete each selected fact, or remove it from an unknown assessment.");
		return type switch
		{
			"boolean" => text switch
			{
				"true" => true, "false" => false,
				_ => throw new ArgumentException("Choose Yes or No for this fact.")
			},
			"money_minor" => Money(text),
			"integer" => PolicyTermValues.Number(text, 0), // signed: a negative count is a validation error, not a coercion.
			"references" => text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Distinct(StringComparer.Ordinal).ToArray(),
			"text" => text,
			_ => throw new ArgumentException("Choose the fact's type.")
		};
	}

	private static long Money(string text)
	{
		var value = PolicyTermValues.Number(text, 2);
		// Both limits are inclusive, so zero and the upper bound itself are accepted.
		if (value is < 0 or > 9007199254740991L)
			throw new ArgumentException("Enter a non-negative ZMW amount within the supported range.");
		return value;
	}

	/// <summary>Shared-fact defaults: a key that differs across rules starts empty instead of guessing one value.</summary>
	public static Dictionary<string, JsonElement> SharedFacts(IEnumerable<CoverageRule> rules)
	{
		var shared = new Dictionary<string, JsonElement>();
		var ambiguous = new HashSet<string>();
		foreach (var rule in rules)
		{
			if (rule.Facts.ValueKind != JsonValueKind.Object) continue;
			foreach (var property in rule.Facts.EnumerateObject())
			{
				if (ambiguous.Contains(property.Name)) continue;
				// Values are compared by raw JSON text, so 1 and 1.0 count as different values.
				if (shared.TryGetValue(property.Name, out var other) && other.GetRawText() != property.Value.GetRawText())
				{
					shared.Remove(property.Name);
					// Once marked ambiguous, a key stays out even if later rules agree, so {x:1},
					// {x:2}, {x:1} yields no x.
					ambiguous.Add(property.Name);
					continue;
				}
				// Clone detaches the value from the rule's JSON document, so the returned
				// dictionary stays usable after that document is disposed.
				shared[property.Name] = property.Value.Clone();
			}
		}
		return shared;
	}
}
