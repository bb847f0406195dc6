using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ObbeLio.Core;

/// <summary>One customer/supplier profile row in the People workbench.</summary>
public sealed record PersonProfile(
    long Id,
    string Name,
    bool IsCustomer,
    bool IsSupplier,
    string Status,
    string StatusTone,
    string Email,
    string Phone,
    string Updated,
    string Select2Label = "",
    string DetailTitle = "",
    string DetailBody = "",
    string DisplayName = "",
    string Currency = "",
    string TaxNumber = "",
    string TaxKind = "",
    string FiscalCode = "",
    string RegistrationNumber = "",
    string Country = "",
    string Address = "",
    string AddressLine1 = "",
    string AddressLine2 = "",
    string AddressLine3 = "",
    string CityOrState = "",
    string Municipality = "",
    string Locality = "",
    string PostalCode = "",
    string Latitude = "",
    string Longitude = "",
    string Iban = "",
    string PaymentMethod = "",
    string PaymentTerms = "",
    string EntityType = "",
    string Description = "",
    string Remarks = "",
    string IpAddress = "");

/// <summary>First-class sales quote summary row; lines belong to the same API document.</summary>
public sealed record QuotationSummary(
    long Id,
    string Number,
    string Customer,
    string Stage,
    string Status,
    decimal Total,
    string DueDateUtc,
    string Currency = "");

/// <summary>Customer option used by the quotation composer.</summary>
public sealed record QuotationPeopleOption(long Id, string Name, string Label, string Currency = "");

/// <summary>A CRM or WhatsApp customer-timeline entry attached to a profile.</summary>
public sealed record PersonActivity(
    long Id,
    string Subject,
    string Channel,
    string Status,
    string StatusTone,
    string UpdatedLabel,
    string SourceKind,
    long? SourceId,
    string Body = "");

/// <summary>A person's reusable WhatsApp message thread.</summary>
public sealed record PersonConversation(
    string ConversationId,
    string Preview,
    string Status,
    string StatusTone,
    string UpdatedLabel,
    int MessageCount);

/// <summary>Aggregated dashboard metrics and chart data.</summary>
public sealed record WorkspaceOverview(
    IReadOnlyList<WorkspaceMetric> Metrics,
    string ChartTitle,
    IReadOnlyList<WorkspaceChartValue> Series,
    string AsOf);

/// <summary>One archive section fetched only after its table is opened.</summary>
public sealed record BackupSection(string Label, int Count, string Json);

/// <summary>Generated workbench archive; an account can switch datasets without their prior states mixing.</summary>
public sealed record BackupArchive(
    string Account,
    string Dataset,
    string Summary,
    IReadOnlyList<BackupSection> Sections);

/// <summary>Quote totals in one currency: subtotal, discount, tax and total.</summary>
public sealed record QuotationReview(string Currency, decimal Subtotal, decimal Discount, decimal Tax, decimal Total);

/// <summary>One quote or invoice line.</summary>
public sealed record QuotationLine(
    long? Id,
    string Name,
    string Description,
    decimal Quantity,
    decimal UnitPrice,
    long? ProductId = null,
    long? UnitId = null,
    IReadOnlyList<string>? Taxes = null,
    string? HsnSacCode = null);

/// <summary>One user-owned public React component/integration registration.</summary>
public sealed record FrontendConnection(
    long Id,
    long PlatformUserId,
    string Label,
    string ComponentCode,
    string ComponentProps,
    string SourceKind,
    string SourcePath,
    string IntegrationName,
    string InstallationStatus,
    bool Endorsed,
    string Origins,
    string Roles,
    string Views,
    string CreatedUtc,
    string UpdatedUtc);

/// <summary>One npm package tarball's runtime chunks and React-edge analysis result.</summary>
public sealed class NpmPackageResolution {
    public string Runtime { get; init; } = "";
    /// <summary>
    /// Starts at "medium" when the analysis sets no confidence of its own.
    /// </summary>
    public string Confidence { get; init; } = "medium";
    public bool ExportLikelyDropped { get; init; }
    public List<NpmFrontendComponent> Components { get; init; } = new();
    public IReadOnlyList<string> JavaScript { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Css { get; init; } = Array.Empty<string>();
}

/// <summary>One package-level React component and its curated property keys.</summary>
public sealed class NpmFrontendComponent {
    public string RenderName { get; init; } = "";
    public string Label { get; init; } = "";
    public IReadOnlyList<string> PropertyKeys { get; init; } = Array.Empty<string>();
}

/// <summary>A transient, non-secret UI notice for a completed or failed operation.</summary>
public sealed record OperationFeedback(string Text, string Severity, int Epoch);

/// <summary>Shared table cell text and sort comparison.</summary>
public static class RecordValues
{
    /// <summary>
    /// A missing key and a JSON null both give empty text; booleans show as "Yes"/"No" and strings
    /// without quotes, while numbers, objects and arrays fall back to the element's raw JSON text.
    /// </summary>
    public static string Text(BusinessRecord row, string key) =>
        row.Values.TryGetValue(key, out var value)
            ? value.ValueKind switch { JsonValueKind.Null => "", JsonValueKind.String => value.GetString() ?? "", JsonValueKind.True => "Yes", JsonValueKind.False => "No", _ => value.ToString() }
            : "";

    public static int Compare(string left, string right)
    {
        // Null sides are treated as empty text, which never parses as a number or date and so
        // sorts by the text rule.
        left ??= ""; right ??= "";
        // Numbers win over dates: "2024" style or amount strings parse as decimals first, so two
        // numeric cells never fall through to date or text order.
        if (Number(left, out var a) && Number(right, out var b)) return a.CompareTo(b);
        // The ten-character floor keeps short tokens such as "3/4" or "May 1" out of date parsing;
        // both sides must parse, and values without an offset are taken as UTC.
        if (left.Length >= 10 && right.Length >= 10 && DateTimeOffset.TryParse(left, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var x)
            && DateTimeOffset.TryParse(right, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var y)) return x.CompareTo(y);
        // Mixed kinds, such as a number against a date or text, end here and compare as
        // culture-aware text, ignoring case.
        return StringComparer.CurrentCultureIgnoreCase.Compare(left, right);
    }

    private static bool Number(string value, out decimal amount)
    {
        var text = value.Trim();
        // A leading three-letter code and a space is dropped before parsing, so "USD 1,250.00"
        // compares as 1250.00; "USD" alone (length 3) is left as is and fails to parse.
        if (text.Length > 4 && text[3] == ' ' && text.Take(3).All(char.IsLetter)) text = text[4..];
        // Invariant culture with Number and AllowParentheses accepts thousands separators and
        // signs, and reads "(45.10)" as -45.10, so accounting negatives sort below positives.
        return decimal.TryParse(text, NumberStyles.Number | NumberStyles.AllowParentheses, CultureInfo.InvariantCulture, out amount);
    }
}

/// <summary>Reads and writes the draft queue state.</summary>
public interface IDraftQueueStore
{
    Task<DraftQueueState> ReadAsync(CancellationToken ct);
    Task WriteAsync(DraftQueueState state, CancellationToken ct);
}

/// <summary>Loads, saves and clears read snapshots by scope and key.</summary>
public interface IReadSnapshotStore
{
    Task<ReadSnapshot?> LoadAsync(string scope, string key, CancellationToken ct);
    /// <summary>
    /// The valid callback lets the store decide at write time whether the snapshot is still wanted.
    /// </summary>
    Task SaveAsync(ReadSnapshot snapshot, Func<bool> valid, CancellationToken ct);
    Task ClearAsync();
}
