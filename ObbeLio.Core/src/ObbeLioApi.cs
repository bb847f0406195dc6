/*
 * Wraps one HttpClient rooted at the server's api/desktop/v1/ path and offers one method per
 * endpoint, most of which only build a relative path and query string. Those methods pass through
 * Send, which serialises any body to JSON, and then SendContent, which serves GETs accepted by
 * ReadPolicy from ReadCache and clears that cache before any other verb is sent. SendUncached
 * sends the request and adds an Idempotency-Key when an operation Guid is given. It caps the body
 * at 8 MiB and turns error JSON into ApiException. EmployeeAttachmentAsync is the one binary
 * download and does its own bounded read, filename check and SHA-256 comparison, while
 * SetAccessToken sets the bearer token that later requests carry until it is cleared with null.
 */
using System.Net.Http.Headers;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObbeLio.Core;

public sealed class ObbeLioApi : IDisposable {
 /// <summary>
 /// Every request goes through this one client, so its default headers reach every call: Accept,
 /// the Forms and Employee-Fields headers, User-Agent and, once set, Authorization.
 /// </summary>
 private readonly HttpClient http;
 /// <summary>
 /// These two values are the only identities the constructor accepts. The chosen one is sent as
 /// client_id in each sign-in body and also picks the User-Agent and the Android catalogue header.
 /// </summary>
 public const string ClientId = "obbelio-windows";
 public const string AndroidClientId = "obbelio-android";
 private readonly string clientId;
 /// <summary>
 /// The whole query string comes from CommandFilter.Query, and "?" is always appended to the path
 /// whatever that returns.
 /// </summary>
 public Task<CommandContext> CommandContextAsync(CommandFilter filters, CancellationToken ct) =>
  Send<CommandContext>(HttpMethod.Get, "command-center/context?"+filters.Query(), null, null, ct);
 /// <summary>
 /// EscapeDataString keeps the key as one path segment, so a key of "a/b" is sent as "a%2Fb" and
 /// cannot reach a different route.
 /// </summary>
 public Task<CommandSection> CommandSectionAsync(string key, CommandFilter filters, CancellationToken ct) =>
  Send<CommandSection>(HttpMethod.Get, "command-center/sections/"+Uri.EscapeDataString(key)+"?"+filters.Query(), null, null, ct);
 /// <summary>
 /// The detail page number is passed into Query, so paging is encoded together with the filters.
 /// </summary>
 public Task<CommandDetail> CommandDetailAsync(string key, CommandFilter filters, int page, CancellationToken ct) =>
  Send<CommandDetail>(HttpMethod.Get, "command-center/details/"+Uri.EscapeDataString(key)+"?"+filters.Query(page), null, null, ct);
 public Task<CompanySetupState> CompanySetupAsync(CancellationToken ct) => Send<CompanySetupState>(HttpMethod.Get,"payroll/company-setup",null,null,ct);
 /// <summary>
 /// The period is escaped because it is free text; a value containing "&amp;" would otherwise start
 /// a new query parameter.
 /// </summary>
 public Task<ComplianceCalendar> ComplianceCalendarAsync(string period, CancellationToken ct) =>
  Send<ComplianceCalendar>(HttpMethod.Get, "payroll/calendar?period="+Uri.EscapeDataString(period), null, null, ct);
 public Task<ComplianceReminderFeed> ComplianceRemindersAsync(int page, CancellationToken ct) =>
  Send<ComplianceReminderFeed>(HttpMethod.Get, "payroll/compliance-reminders?page="+page, null, null, ct);
 /// <summary>
 /// Each component becomes its own repeated "components[]" parameter, with the brackets already
 /// percent-encoded. For ["a","b"] the suffix is "&amp;components%5B%5D=a&amp;components%5B%5D=b";
 /// an empty sequence adds nothing.
 /// </summary>
 public Task<ComplianceReconciliationReview> ComplianceReconciliationAsync(
  string period, string obligation, string basis, IEnumerable<string> components, CancellationToken ct) =>
  Send<ComplianceReconciliationReview>(HttpMethod.Get,
   "payroll/compliance-reconciliation?period="+Uri.EscapeDataString(period)
    +"&obligation_id="+Uri.EscapeDataString(obligation)+"&basis="+Uri.EscapeDataString(basis)
    +string.Concat(components.Select(key => "&components%5B%5D="+Uri.EscapeDataString(key))), null, null, ct);
 /// <summary>
 /// This uses the same endpoint as the review, with history=1. The page defaults to 1 and sits
 /// after the token, so callers may leave it out.
 /// </summary>
 public Task<ComplianceReconciliationHistory> ComplianceReconciliationHistoryAsync(
  string period, string obligation, CancellationToken ct, int page = 1) =>
  Send<ComplianceReconciliationHistory>(HttpMethod.Get,
   "payroll/compliance-reconciliation?history=1&period="+Uri.EscapeDataString(period)
    +"&obligation_id="+Uri.EscapeDataString(obligation)+"&page="+page, null, null, ct);
 /// <summary>
 /// employee_id is only added when an employee is given, so a null employee asks for the coverage
 /// without that filter rather than sending an empty value.
 /// </summary>
 public Task<CoverageWorkspace> CoverageAsync(long pack, string date, string category, long? employee, CancellationToken ct) =>
  Send<CoverageWorkspace>(HttpMethod.Get, "payroll/coverage?pack=" + pack + "&date=" + Uri.EscapeDataString(date)
   + "&category=" + Uri.EscapeDataString(category) + (employee is null ? "" : "&employee_id=" + employee), null, null, ct);
 /// <summary>
 /// Downloads a file as raw bytes instead of JSON, so it does not use Send or the read cache. It
 /// returns the name and bytes only after the size, media type, filename and checksum checks below
 /// all pass.
 /// </summary>
 public async Task<EmployeeAttachment> EmployeeAttachmentAsync(long employeeId, long fieldId, CancellationToken ct) {
  // Because this method is async, the exception for a zero or negative id reaches the caller
  // through the returned task, and no request is made.
  if (employeeId < 1 || fieldId < 1) throw new ArgumentException("Choose an employee attachment.");
  string path = $"workspaces/employees/{employeeId}/fields/{fieldId}/file";
  using var request = new HttpRequestMessage(HttpMethod.Get, path);
  request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
  // ResponseHeadersRead returns once the headers arrive, so the Content-Length and status checks
  // below run before the body is downloaded.
  using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
  // The first X-Request-ID value, or null, is attached to every ApiException thrown from here on,
  // so failures can be matched to server logs.
  string? correlation = response.Headers.TryGetValues("X-Request-ID", out var ids) ? ids.FirstOrDefault() : null;
  long? length = response.Content.Headers.ContentLength;
  // 20 × 1024 × 1024 = 20,971,520 bytes. This is the largest attachment body accepted.
  const long maximum = 20L * 1024 * 1024;
  // This only rejects a declared length over the cap. A response without Content-Length passes
  // here and is limited by the read loop instead.
  if (length is > maximum) throw new ApiException(502, "oversize", "The attachment is too large.", correlation);
  using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
  using var bounded = new MemoryStream();
  byte[] buffer = new byte[16384]; int read;
  // A failure body is only read for its error JSON, so it is held to 64 KiB (65,536 bytes). A
  // failure response declaring 100 KiB passes the check above but is rejected as oversize inside
  // the loop.
  int limit = response.IsSuccessStatusCode ? (int)maximum : 64 * 1024;
  while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0) {
   // The check runs before each write, so the buffer never grows past the limit. With 16 KiB
   // reads, a 20 MiB body is accepted, but one more byte throws on the next chunk.
   if (bounded.Length + read > limit) throw new ApiException(502, "oversize", "The attachment response is too large.", correlation);
   await bounded.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
  }
  if (!response.IsSuccessStatusCode) {
   // These defaults stay in place when the body is empty, is not JSON, or lacks string "error" and
   // "message" fields.
   string message = "This employee attachment is unavailable.", error = "attachment_unavailable";
   try { using var failure = JsonDocument.Parse(bounded.ToArray()); var values = failure.RootElement;
    if (values.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString()!;
    if (values.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) error = e.GetString()!;
   } catch (JsonException) { }
   // The real HTTP status is kept here, whereas the checks this method makes on its own report
   // 502.
   throw new ApiException((int)response.StatusCode, error, message, correlation);
  }
  // The media type is checked only after the status, so JSON error bodies are handled above.
  // Parameters such as charset are ignored, because MediaType holds only the type/subtype.
  if (response.Content.Headers.ContentType?.MediaType != "application/octet-stream")
   throw new ApiException(502, "invalid_response", "The server did not return a valid attachment.", correlation);
  // The RFC 5987 FileNameStar value is preferred, and the plain FileName is used only when it is
  // absent.
  string? raw = response.Content.Headers.ContentDisposition?.FileNameStar
   ?? response.Content.Headers.ContentDisposition?.FileName;
  // Quotes are trimmed because FileName can keep surrounding quotes. A missing header leaves null,
  // which the next check rejects.
  string filename = raw?.Trim('"')!;
  // Only ASCII letters, digits, ".", "-" and "_" are allowed, up to 180 characters, and "." or
  // ".." are refused. "payslip_04.pdf" passes, while "pay slip.pdf" fails on the space and "../x"
  // fails on the slash.
  if (string.IsNullOrWhiteSpace(filename) || filename.Length > 180
   || filename.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_'))
   || filename is "." or "..") throw new InvalidDataException("The attachment filename is invalid.");
  byte[] bytes = bounded.ToArray();
  // SingleOrDefault expects at most one header value; more than one makes it throw
  // InvalidOperationException rather than InvalidDataException.
  string? checksum = response.Headers.TryGetValues("X-Content-SHA256", out var hashes)
   ? hashes.SingleOrDefault() : null;
  // The file is rejected if it is empty, if the header is missing or is not 64 characters long
  // (the hex length of a 32-byte SHA-256), or if the hashes differ. The comparison ignores case
  // because ToHexString yields uppercase.
  if (bytes.Length == 0 || checksum is not { Length: 64 } || !string.Equals(
   Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)),
   checksum, StringComparison.OrdinalIgnoreCase))
   throw new InvalidDataException("The attachment does not match the saved file.");
  return new EmployeeAttachment(filename, bytes);
 }
 /// <summary>
 /// Search is always sent, so an empty string becomes "search=" rather than the parameter being
 /// left out.
 /// </summary>
 public Task<EmploymentIndex> EmploymentAsync(int page, string search, CancellationToken ct) =>
  Send<EmploymentIndex>(HttpMethod.Get, $"employment?page={page}&search={Uri.EscapeDataString(search)}", null, null, ct);
 public Task<EmploymentOptions> EmploymentOptionsAsync(string search, CancellationToken ct) =>
  Send<EmploymentOptions>(HttpMethod.Get, $"employment/options?search={Uri.EscapeDataString(search)}", null, null, ct);
 public Task<EmploymentDetail> EmploymentCaseAsync(long id, CancellationToken ct) =>
  Send<EmploymentDetail>(HttpMethod.Get, $"employment/cases/{id}", null, null, ct);
 /// <summary>
 /// Review calls carry no idempotency key. Being POSTs, they still clear the read cache before they
 /// are sent.
 /// </summary>
 public Task<EmploymentReview> ReviewEmploymentAsync(object input, CancellationToken ct) =>
  Send<EmploymentReview>(HttpMethod.Post, "employment/review", input, null, ct);
 /// <summary>
 /// The operation Guid becomes the Idempotency-Key header. The same Guid is what
 /// EmploymentOperationAsync takes to look the operation up or cancel it.
 /// </summary>
 public Task<PayrollReceipt> ChangeEmploymentAsync(object input, Guid operation, CancellationToken ct) =>
  Send<PayrollReceipt>(HttpMethod.Post, "employment/commands", input, operation, ct);
 /// <summary>
 /// With cancel set, this POSTs an empty JSON object to ".../cancel", which also clears the read
 /// cache. Otherwise it is a GET of the operation's status, which ReadCache may serve.
 /// </summary>
 public Task<PayrollReceipt> EmploymentOperationAsync(Guid operation, bool cancel, CancellationToken ct) =>
  Send<PayrollReceipt>(cancel ? HttpMethod.Post : HttpMethod.Get,
   $"employment/operation/{operation}"+(cancel?"/cancel":""), cancel ? new { } : null, null, ct);
 public Task<KnowledgeArticleList> KnowledgeArticlesAsync(string search, CancellationToken cancellationToken) =>
  Send<KnowledgeArticleList>(HttpMethod.Get, $"help?search={Uri.EscapeDataString(search)}", null, null, cancellationToken);
 public Task<KnowledgeArticle> KnowledgeArticleAsync(string key, CancellationToken cancellationToken)
 {
  // The key is limited to 1–100 lowercase ASCII letters, digits and hyphens, which is why it can
  // go into the path unescaped. "pay-slips-2" passes; "Pay" or "a/b" throws at once, before any
  // task starts.
  if (key.Length is < 1 or > 100 || key.Any(character => !(char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character == '-')))
   throw new ArgumentException("Choose a valid knowledge-base article.", nameof(key));
  return Send<KnowledgeArticle>(HttpMethod.Get, $"help/{key}", null, null, cancellationToken);
 }
 public Task<LeaveAccountIndex> LeaveAccountsAsync(string search, int page, CancellationToken ct) =>
  Send<LeaveAccountIndex>(HttpMethod.Get, $"leave-ledger?search={Uri.EscapeDataString(search)}&page={page}", null, null, ct);
 /// <summary>
 /// The "on" date is escaped as text, and history_page defaults to 1 so it can sit after the token.
 /// </summary>
 public Task<LeaveAccountDetail> LeaveAccountAsync(long id, string on, CancellationToken ct, int historyPage = 1) =>
  Send<LeaveAccountDetail>(HttpMethod.Get, $"leave-ledger/accounts/{id}?on={Uri.EscapeDataString(on)}&history_page={historyPage}", null, null, ct);
 public Task<LeaveYearEndReview> LeaveYearEndAsync(long account, string on, CancellationToken ct) =>
  Send<LeaveYearEndReview>(HttpMethod.Get, $"leave-ledger/accounts/{account}/year-end?on={Uri.EscapeDataString(on)}", null, null, ct);
 /// <summary>
 /// pack is a plain number, and only the date needs escaping.
 /// </summary>
 public Task<LeavePolicyChoices> LeavePoliciesAsync(long pack, string date, CancellationToken ct) =>
  Send<LeavePolicyChoices>(HttpMethod.Get, $"leave-ledger/policies?pack={pack}&date={Uri.EscapeDataString(date)}", null, null, ct);
 /// <summary>
 /// The leave write uses the same operation and idempotency pattern as the employment methods
 /// above. LeaveOperationAsync looks the operation up or cancels it through the ".../cancel"
 /// suffix.
 /// </summary>
 public Task<PayrollReceipt> LeaveCommandAsync(object input, Guid operation, CancellationToken ct) =>
  Send<PayrollReceipt>(HttpMethod.Post, "leave-ledger/commands", input, operation, ct);
 public Task<PayrollReceipt> LeaveOperationAsync(Guid operation, bool cancel, CancellationToken ct) =>
  Send<PayrollReceipt>(cancel ? HttpMethod.Post : HttpMethod.Get,
   $"leave-ledger/operation/{operation}"+(cancel?"/cancel":""), cancel ? new { } : null, null, ct);
 public Task<LeaveRequestIndex> LeaveRequestsAsync(string search, int page, CancellationToken ct) =>
  Send<LeaveRequestIndex>(HttpMethod.Get, $"leave-ledger/requests?search={Uri.EscapeDataString(search)}&page={page}", null, null, ct);
 /// <summary>
 /// This takes a typed LeaveRequestInput, whereas the matching change call takes any object.
 /// </summary>
 public Task<LeaveRequestReview> ReviewLeaveRequestAsync(LeaveRequestInput input, CancellationToken ct) =>
  Send<LeaveRequestReview>(HttpMethod.Post, "leave-ledger/requests/review", input, null, ct);
 public Task<PayrollReceipt> ChangeLeaveRequestAsync(object input, Guid operation, CancellationToken ct) =>
  Send<PayrollReceipt>(HttpMethod.Post, "leave-ledger/requests/commands", input, operation, ct);
 /// <summary>
 /// The plan list and the blackout list are paged separately; blackouts_page defaults to 1.
 /// </summary>
 public Task<LeavePlanIndex> LeavePlansAsync(int page, CancellationToken ct, int blackoutsPage = 1) => Send<LeavePlanIndex>(HttpMethod.Get, $"leave-ledger/plans?page={page}&blackouts_page={blackoutsPage}", null, null, ct);
 public Task<LeavePlanReview> ReviewLeavePlanAsync(LeavePlanInput input, CancellationToken ct) => Send<LeavePlanReview>(HttpMethod.Post, "leave-ledger/plans/review", input, null, ct);
 public Task<PayrollReceipt> ChangeLeavePlanAsync(object input, Guid operation, CancellationToken ct) => Send<PayrollReceipt>(HttpMethod.Post, "leave-ledger/plans/commands", input, operation, ct);
 public Task<DalnomexWorkspace> DalnomexWorkspaceAsync(CancellationToken ct) => Send<DalnomexWorkspace>(HttpMethod.Get, "dalnomex-pay", null, null, ct);
 public Task<DalnomexReview> DalnomexReviewAsync(DalnomexReviewRequest input, CancellationToken ct) => Send<DalnomexReview>(HttpMethod.Post, "dalnomex-pay/quote", input, null, ct);
 public Task<DalnomexBatch> DalnomexBatchAsync(long id, CancellationToken ct) => Send<DalnomexBatch>(HttpMethod.Get, $"dalnomex-pay/batches/{id}", null, null, ct);
 /// <summary>
 /// The body always carries confirm = true, together with pay_now and the payment password. The
 /// operation Guid is the Idempotency-Key, and DalnomexOperationAsync later takes the same Guid to
 /// read the result.
 /// </summary>
 public Task<DalnomexReceipt> DalnomexCommandAsync(string quote, bool payNow, string password, Guid operation, CancellationToken ct) =>
  Send<DalnomexReceipt>(HttpMethod.Post, "dalnomex-pay/commands", new { quote, confirm = true, pay_now = payNow, payment_password = password }, operation, ct);
 public Task<DalnomexReceipt> DalnomexOperationAsync(Guid operation, CancellationToken ct) => Send<DalnomexReceipt>(HttpMethod.Get, $"dalnomex-pay/operation/{operation}", null, null, ct);
 /// <summary>
 /// This POSTs an empty object to the cancel-unsent route without an idempotency key. Like every
 /// non-GET, it clears the read cache first.
 /// </summary>
 public Task<DalnomexReceipt> DalnomexCancelUnsentAsync(Guid operation, CancellationToken ct) => Send<DalnomexReceipt>(HttpMethod.Post, $"dalnomex-pay/operation/{operation}/cancel-unsent", new { }, null, ct);
 public Task<CatalogueSetup> ProductSetupAsync(CancellationToken ct) => Send<CatalogueSetup>(HttpMethod.Get, "catalogue/setup", null, null, ct);
 public Task<CataloguePage> CatalogueAsync(string search, int page, CancellationToken ct) => Send<CataloguePage>(HttpMethod.Get, $"catalogue/products?page={page}&search={Uri.EscapeDataString(search)}", null, null, ct);
 /// <summary>
 /// A null id fetches the "new" editor. Otherwise the id is written with InvariantCulture, so 42
 /// becomes "products/42".
 /// </summary>
 public Task<CatalogueEditor> EditProductAsync(long? id, CancellationToken ct) => Send<CatalogueEditor>(HttpMethod.Get, $"catalogue/products/{(id?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "new")}", null, null, ct);
 /// <summary>
 /// A new product (null id) is POSTed to the collection, while an existing one is PUT to
 /// "catalogue/products/{id}". Both send the operation as Idempotency-Key.
 /// </summary>
 public Task<CatalogueSaved> SaveProductAsync(long? id, CatalogueSave input, Guid operation, CancellationToken ct) =>
  Send<CatalogueSaved>(id is null ? HttpMethod.Post : HttpMethod.Put, "catalogue/products"+(id is null?"":"/"+id), input, operation, ct);
 /// <summary>
 /// cancel changes only the verb, from GET to a POST with an empty object body; the path is the
 /// same in both cases.
 /// </summary>
 public Task<CatalogueOperation> ProductOperationAsync(Guid operation, bool cancel, CancellationToken ct) =>
  Send<CatalogueOperation>(cancel ? HttpMethod.Post : HttpMethod.Get, $"catalogue/operations/{operation}", cancel ? new { } : null, null, ct);
 /// <summary>
 /// Argument errors here are thrown when the method is called, because it is not async, so no task
 /// is returned for a bad kind, size or name.
 /// </summary>
 public Task<CatalogueUpload> UploadProductFileAsync(Guid operation, string kind, string name, string mediaType, byte[] bytes, CancellationToken ct) {
  if (kind != "image" && kind != "attachment") throw new ArgumentException("Choose a product photo or file.", nameof(kind));
  // Images may be up to 10,485,760 bytes and attachments up to 20,971,520; zero-length input is
  // refused too.
  if (bytes.Length == 0 || bytes.Length > (kind == "image" ? 10 : 20) * 1024 * 1024)
   throw new ArgumentException(kind == "image" ? "Choose a photo smaller than 10 MB." : "Choose a file smaller than 20 MB.");
  // GetFileName drops any directory part, and removing CR, LF and quotes keeps the name from
  // breaking the part's Content-Disposition header. "shop/a\"b.png" becomes "ab.png".
  name = Path.GetFileName(name).Replace("\r", "").Replace("\n", "").Replace("\"", "");
  if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("The file needs a name.", nameof(name));
  // The multipart body has two parts, the "kind" text and the "file" bytes, and it bypasses JSON
  // serialisation through SendContent.
  var content = new MultipartFormDataContent(); content.Add(new StringContent(kind), "kind");
  // MediaTypeHeaderValue throws FormatException for a malformed media type, so that also fails
  // before any request is made.
  var file = new ByteArrayContent(bytes); file.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
  content.Add(file, "file", name); return SendContent<CatalogueUpload>(HttpMethod.Post, "catalogue/uploads", content, operation, ct);
 }
 public Task<CatalogueUpload> UploadRecordFileAsync(string resource, Guid operation, string name, string mediaType,
  byte[] bytes, CancellationToken ct, string? kind = null) {
  if (resource is not ("jobs" or "employees")) throw new ArgumentException("Choose a supported record.", nameof(resource));
  // When no kind is given, employee uploads default to "image" and job uploads to "attachment". An
  // explicit kind is then checked against the same two values.
  kind ??= resource == "employees" ? "image" : "attachment";
  if (kind is not ("image" or "attachment")) throw new ArgumentException("Choose a supported photo or attachment.", nameof(kind));
  // The 10L and 20L make the size product long, so the limits are the same as in the product
  // upload: 10,485,760 and 20,971,520 bytes.
  if (bytes.Length == 0 || bytes.Length > (kind == "image" ? 10L : 20L) * 1024 * 1024)
   throw new ArgumentException(kind == "image" ? "Choose a photo smaller than 10 MB." : "Choose a file smaller than 20 MB.");
  name = Path.GetFileName(name).Replace("\r", "").Replace("\n", "").Replace("\"", "");
  if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("The file needs a name.", nameof(name));
  var content = new MultipartFormDataContent(); content.Add(new StringContent(kind), "kind");
  var file = new ByteArrayContent(bytes); file.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
  content.Add(file, "file", name);
  // resource has already been limited to "jobs" or "employees", so it is inserted into the path
  // unescaped.
  return SendContent<CatalogueUpload>(HttpMethod.Post, $"workspaces/{resource}/uploads", content, operation, ct);
 }
 public Task<RetailWorkspace> RetailAsync(CancellationToken ct) =>
  Send<RetailWorkspace>(HttpMethod.Get, "retail", null, null, ct);
 /// <summary>
 /// The opening cash is sent as a decimal so the amount keeps its exact decimal digits in the JSON
 /// body.
 /// </summary>
 public Task<PayrollReceipt> OpenRetailShiftAsync(long terminal, decimal openingCash, CancellationToken ct) =>
  Send<PayrollReceipt>(HttpMethod.Post, "retail/shift", new { terminal, opening_cash = openingCash }, null, ct);
 public Task<RetailQuote> QuoteRetailAsync(IReadOnlyList<RetailLine> lines, CancellationToken ct) =>
  Send<RetailQuote>(HttpMethod.Post, "retail/quote", new { lines }, null, ct);
 /// <summary>
 /// The checkout is idempotent on the operation Guid. RetailOperationAsync reads its state and
 /// CancelRetailOperationAsync POSTs to the same path to cancel it.
 /// </summary>
 public Task<RetailSaleReceipt> CompleteRetailAsync(RetailCheckoutRequest request, Guid operation, CancellationToken ct) =>
  Send<RetailSaleReceipt>(HttpMethod.Post, "retail/checkout", request, operation, ct);
 public Task<RetailOperation> RetailOperationAsync(Guid operation, CancellationToken ct) =>
  Send<RetailOperation>(HttpMethod.Get, $"retail/operation/{operation}", null, null, ct);
 public Task<RetailOperation> CancelRetailOperationAsync(Guid operation, CancellationToken ct) =>
  Send<RetailOperation>(HttpMethod.Post, $"retail/operation/{operation}", new { }, null, ct);
 /// <summary>
 /// Math.Max clamps page to at least 1, so 0 or a negative page asks for the first page.
 /// </summary>
 public Task<RetailAdministration> RetailAdministrationAsync(string search, int page, CancellationToken ct) =>
  Send<RetailAdministration>(HttpMethod.Get, $"retail/settings?search={Uri.EscapeDataString(search)}&page={Math.Max(1, page)}", null, null, ct);
 public Task<RetailAdminReceipt> RetailAdminCommandAsync(RetailAdminRequest input, Guid operation, CancellationToken ct) =>
  Send<RetailAdminReceipt>(HttpMethod.Post, "retail/settings/actions", input, operation, ct);
 public Task<RetailAdminOperation> RetailAdminOperationAsync(Guid operation, bool cancel, CancellationToken ct) =>
  Send<RetailAdminOperation>(cancel ? HttpMethod.Post : HttpMethod.Get,
   $"retail/settings/actions/{operation}"+(cancel?"/cancel":""), cancel ? new { } : null, null, ct);
 public Task<RetailCollection> BeginRetailCollectionAsync(RetailCollectionRequest request, Guid operation, CancellationToken ct) =>
  Send<RetailCollection>(HttpMethod.Post, "retail/collections", request, operation, ct);
 /// <summary>
 /// With recover set, this POSTs an empty body to ".../recover". Otherwise it GETs the collection's
 /// state, which may come from the read cache.
 /// </summary>
 public Task<RetailCollection> RetailCollectionAsync(Guid operation, bool recover, CancellationToken ct) =>
  Send<RetailCollection>(recover ? HttpMethod.Post : HttpMethod.Get,
   $"retail/collections/{operation}"+(recover?"/recover":""), recover?new { }:null, null, ct);
 /// <summary>
 /// Completion carries no idempotency key and is keyed only by the operation Guid in the path.
 /// </summary>
 public Task<RetailSaleReceipt> CompleteRetailCollectionAsync(Guid operation, CancellationToken ct) =>
  Send<RetailSaleReceipt>(HttpMethod.Post, $"retail/collections/{operation}/complete", new { }, null, ct);
 /// <summary>
 /// from and to are each added only when given, so a null date leaves the range open on that side;
 /// the page is clamped to at least 1.
 /// </summary>
 public Task<PageResult<RetailSaleRow>> RetailSalesAsync(string search, int page, string? from, string? to, CancellationToken ct) =>
  Send<PageResult<RetailSaleRow>>(HttpMethod.Get, $"retail/sales?search={Uri.EscapeDataString(search)}&page={Math.Max(1,page)}{(from is null?"":"&from="+Uri.EscapeDataString(from))}{(to is null?"":"&to="+Uri.EscapeDataString(to))}", null, null, ct);
 public Task<RetailSaleDetail> RetailSaleAsync(long id, CancellationToken ct) => Send<RetailSaleDetail>(HttpMethod.Get, $"retail/sales/{id}", null, null, ct);
 public Task<RetailReceiptFile> RetailReceiptAsync(long id, CancellationToken ct) => Send<RetailReceiptFile>(HttpMethod.Get, $"retail/sales/{id}/receipt", null, null, ct);
 /// <summary>
 /// The return preview sends the caller's field dictionary directly as the JSON body.
 /// </summary>
 public Task<RetailReturnPreview> PreviewRetailReturnAsync(long id, Dictionary<string,object?> values, CancellationToken ct) => Send<RetailReturnPreview>(HttpMethod.Post, $"retail/sales/{id}/return-preview", values, null, ct);
 public Task<RetailShiftWorkspace> RetailShiftAsync(CancellationToken ct) =>
  Send<RetailShiftWorkspace>(HttpMethod.Get, "retail/shift/current", null, null, ct);
 public Task<RetailTaskReceipt> RetailTaskAsync(RetailTaskRequest input, Guid operation, CancellationToken ct) =>
  Send<RetailTaskReceipt>(HttpMethod.Post, "retail/commands", input, operation, ct);
 public Task<RetailTaskOperation> RetailTaskOperationAsync(Guid operation, bool cancel, CancellationToken ct) =>
  Send<RetailTaskOperation>(cancel ? HttpMethod.Post : HttpMethod.Get,
   $"retail/tasks/{operation}" + (cancel ? "/cancel" : ""),
   cancel ? new { } : null, null, ct);
 /// <summary>
 /// replace is sent together with the shift id; the response describes the new pairing.
 /// </summary>
 public Task<RetailScannerPair> PairRetailScannerAsync(long shift, bool replace, CancellationToken ct) =>
  Send<RetailScannerPair>(HttpMethod.Post, "retail/scanner", new { shift_id=shift, replace }, null, ct);
 public Task<RetailScannerState> RetailScannerAsync(long shift, CancellationToken ct) =>
  Send<RetailScannerState>(HttpMethod.Get, $"retail/scanner?shift_id={shift}", null, null, ct);
 /// <summary>
 /// Events after the cursor's sequence number are requested for its session; the session id is
 /// escaped as a path segment.
 /// </summary>
 public Task<RetailScanEvents> RetailScansAsync(RetailScannerCursor cursor, CancellationToken ct) =>
  Send<RetailScanEvents>(HttpMethod.Get, $"retail/scanner/{Uri.EscapeDataString(cursor.SessionId)}/events?after={cursor.Sequence}", null, null, ct);
 /// <summary>
 /// The response is deserialised as plain object because no typed result is needed from closing the
 /// session.
 /// </summary>
 public Task<object> CloseRetailScannerAsync(string session, CancellationToken ct) =>
  Send<object>(HttpMethod.Post, $"retail/scanner/{Uri.EscapeDataString(session)}/close",
  new { }, null, ct);
 public Task<AdditionalPayrollReview> ReviewAdditionalPayrollAsync(long employee, string period, CancellationToken ct) =>
  Send<AdditionalPayrollReview>(HttpMethod.Post, "payroll/review-additional", new { employee_id = employee, period }, null, ct);
 public Task<PayItemIndex> PayItemsAsync(string period, int page, CancellationToken ct) =>
  Send<PayItemIndex>(HttpMethod.Get, $"payroll/pay-items?period={Uri.EscapeDataString(period)}&page={page}", null, null, ct);
 public Task<PayItemDetail> PayItemAsync(long id, CancellationToken ct) =>
  Send<PayItemDetail>(HttpMethod.Get, $"payroll/pay-items/{id}", null, null, ct);
 /// <summary>
 /// employee_id and from are each appended only when given. from defaults to null and follows the
 /// token, so older callers need not pass it.
 /// </summary>
 public Task<PayItemOptions> PayItemOptionsAsync(string period, string search, long? employee, string on, CancellationToken ct, string? from = null) =>
  Send<PayItemOptions>(HttpMethod.Get, $"payroll/pay-items/options?period={Uri.EscapeDataString(period)}&search={Uri.EscapeDataString(search)}&on={Uri.EscapeDataString(on)}"+(employee is null ? "" : $"&employee_id={employee}")+(from is null?"":$"&from={Uri.EscapeDataString(from)}"), null, null, ct);
 public Task<PayItemReceiptPage> PayItemReceiptsAsync(string from, string until, string search, int page, CancellationToken ct) =>
  Send<PayItemReceiptPage>(HttpMethod.Get, $"payroll/pay-items/receipts?from={Uri.EscapeDataString(from)}&until={Uri.EscapeDataString(until)}&search={Uri.EscapeDataString(search)}&page={page}", null, null, ct);
 public Task<TrainingOccurrence?> LatestTrainingOccurrenceAsync(CancellationToken ct) =>
  Send<TrainingOccurrence?>(HttpMethod.Get, "payroll/pay-items/training-occurrence", null, null, ct);
 public Task<PayItemReview> ReviewPayItemAsync(object input, CancellationToken ct) =>
  Send<PayItemReview>(HttpMethod.Post, "payroll/pay-items/review", input, null, ct);
 /// <summary>
 /// employee_id is always sent and defaults to 0, so the server gets "employee_id=0" when no
 /// employee is chosen.
 /// </summary>
 public Task<PayrollWorkspace> PayrollWorkspaceAsync(string period, string search, int page, CancellationToken ct, long employeeId = 0) =>
  Send<PayrollWorkspace>(HttpMethod.Get, $"payroll/workspace?period={Uri.EscapeDataString(period)}&search={Uri.EscapeDataString(search)}&page={page}&employee_id={employeeId}", null, null, ct);
 public Task<PayrollProfileSettings> PayrollProfilesAsync(CancellationToken ct) =>
  Send<PayrollProfileSettings>(HttpMethod.Get, "payroll/profiles", null, null, ct);
 /// <summary>
 /// The employee ids and the expenses flag go in a POST body, which keeps a long id list out of the
 /// URL.
 /// </summary>
 public Task<PayrollPolicyReview> ReviewPolicyPayrollAsync(string period, IReadOnlyList<long> employees, bool expenses, CancellationToken ct) =>
  Send<PayrollPolicyReview>(HttpMethod.Post, "payroll/review-policy", new { period, employees, expenses }, null, ct);
 public Task<PayrollRun> PayrollRunDetailAsync(string period, CancellationToken ct) =>
  Send<PayrollRun>(HttpMethod.Get, $"payroll/runs/{Uri.EscapeDataString(period)}", null, null, ct);
 /// <summary>
 /// A paid payslip's saved files; the PDFs are refused unless each is a PDF of at most 5 MiB with a
 /// safe file name, as Work ID PDFs are.
 /// </summary>
 public async Task<SavedPayslipFiles> SavedPayslipAsync(long id, CancellationToken ct) {
  // The id is checked before any request. Because the method is async, the exception reaches the
  // caller through the task.
  if (id < 1) throw new ArgumentOutOfRangeException(nameof(id));
  // This GET goes through Send, so ReadCache may answer it if a ReadPolicy matches the path. The
  // PDF checks below run on every call, whether or not the response came from the cache.
  var saved = await Send<SavedPayslipFiles>(HttpMethod.Get, $"payroll/payslips/{id}/saved", null, null, ct).ConfigureAwait(false);
  // The main file is checked under its Name plus ".pdf". A missing hardship file name is passed as
  // an empty string.
  SavedPayslipFiles.CheckPdf(saved.Name + ".pdf", saved.Pdf);
  if (saved.HardshipPdf is not null) SavedPayslipFiles.CheckPdf(saved.HardshipFile ?? "", saved.HardshipPdf);
  return saved;
 }
 public Task<LoanList> LoansAsync(CancellationToken ct) => Send<LoanList>(HttpMethod.Get, "payroll/loans", null, null, ct);
 public Task<PayrollReceipt> PayrollWriteAsync(string action, object body, Guid operation, CancellationToken ct) {
  // Only these fixed action names and "loans/{id}" with a positive id and no leading zero reach
  // the server. "loans/12" passes, while "loans/0", "loans/012" and "loans/" do not.
  bool known = action is "salary-inputs" or "prepare-month" or "payslip-state" or "company-setup" or "remove-draft"
   or "policy-terms" or "loans" or "profiles" or "coverage" or "prepare-policy" or "retry-accounts" or "pay-items" or "scenarios"
   or "prepare-additional" or "compliance-evidence" or "compliance-reconciliation"
   or "corrections" or "correction-decisions" or "correction-settlements" || System.Text.RegularExpressions.Regex.IsMatch(action, "^loans/[1-9][0-9]*$");
  // This throws when the method is called, because PayrollWriteAsync is not async, so the caller
  // never receives a task.
  if (!known) throw new ArgumentException("Unknown payroll action.");
  return Send<PayrollReceipt>(HttpMethod.Post, "payroll/" + action, body, operation, ct);
 }
 public Task<PayrollReceipt> PayrollOperationAsync(Guid operation, CancellationToken ct) =>
  Send<PayrollReceipt>(HttpMethod.Get, $"payroll/operation/{operation}", null, null, ct);
 /// <summary>
 /// This cancels by POSTing an empty object to the same path that PayrollOperationAsync reads with
 /// GET.
 /// </summary>
 public Task<PayrollReceipt> CancelPayrollOperationAsync(Guid operation, CancellationToken ct) =>
  Send<PayrollReceipt>(HttpMethod.Post, $"payroll/operation/{operation}", new { }, null, ct);
 public Task<PayrollAuditPage> PayrollAuditAsync(string from, string to, int page, string search, CancellationToken ct) =>
  Send<PayrollAuditPage>(HttpMethod.Get, $"payroll/audit?from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}&page={page}&search={Uri.EscapeDataString(search)}", null, null, ct);
 /// <summary>
 /// Audit ids are strings, so the id is escaped as a path segment, unlike the numeric ids
 /// elsewhere.
 /// </summary>
 public Task<PayrollAuditEvent> PayrollAuditEventAsync(string id, CancellationToken ct) =>
  Send<PayrollAuditEvent>(HttpMethod.Get, $"payroll/audit/{Uri.EscapeDataString(id)}", null, null, ct);
 public Task<CorrectionEditor> PayrollCorrectionEditorAsync(long payslip, CancellationToken ct) =>
  Send<CorrectionEditor>(HttpMethod.Get, $"payroll/correction-editor/{payslip}", null, null, ct);
 /// <summary>
 /// The changes are wrapped with the payslip id in one body, so the server gets { payslip_id,
 /// changes }.
 /// </summary>
 public Task<CorrectionPreview> ReviewPayrollCorrectionAsync(long payslip, object changes, CancellationToken ct) =>
  Send<CorrectionPreview>(HttpMethod.Post, "payroll/review-correction", new { payslip_id = payslip, changes }, null, ct);
 /// <summary>
 /// payslip_id is added only when a payslip is given; without it the list covers corrections in
 /// general.
 /// </summary>
 public Task<CorrectionList> PayrollCorrectionsAsync(long? payslip, int page, CancellationToken ct) =>
  Send<CorrectionList>(HttpMethod.Get, $"payroll/corrections?page={page}{(payslip is null ? "" : $"&payslip_id={payslip}")}", null, null, ct);
 public Task<CorrectionDetail> PayrollCorrectionAsync(long id, CancellationToken ct) =>
  Send<CorrectionDetail>(HttpMethod.Get, $"payroll/corrections/{id}", null, null, ct);
 public Task<CorrectionSettlement> PayrollCorrectionSettlementAsync(long correction, int page, CancellationToken ct) =>
  Send<CorrectionSettlement>(HttpMethod.Get, $"payroll/correction-settlements/{correction}?page={page}", null, null, ct);
 public Task<PayrollScenarioList> PayrollScenariosAsync(string period, int page, long? employee, CancellationToken ct) =>
  Send<PayrollScenarioList>(HttpMethod.Get, $"payroll/scenarios?period={Uri.EscapeDataString(period)}&page={page}{(employee is null?"":"&employee_id="+employee)}", null, null, ct);
 public Task<PayrollScenario> PayrollScenarioAsync(long id, CancellationToken ct) =>
  Send<PayrollScenario>(HttpMethod.Get, $"payroll/scenarios/{id}", null, null, ct);
 public Task<SavedPayslip> PayslipAsync(long id, CancellationToken ct) {
  // This throws before any request is made, as the method is not async.
  if (id < 1) throw new ArgumentOutOfRangeException(nameof(id));
  return Send<SavedPayslip>(HttpMethod.Get, $"payroll/payslips/{id}", null, null, ct);
 }
 /// <summary>
 /// This is the validated server root. ValidateVerificationUri compares sign-in addresses against
 /// its host and port.
 /// </summary>
 public Uri Origin { get; }
 /// <summary>
 /// When null, GETs are never cached and writes clear nothing. It can be replaced at any time, and
 /// later calls use the new cache.
 /// </summary>
 public ScopedReadCache? ReadCache { get; set; }
 public ObbeLioApi(Uri origin, HttpMessageHandler? handler = null, string clientId = ClientId) {
  // Any identity other than the Windows or Android constant throws ArgumentException before the
  // client is built.
  if (clientId != ClientId && clientId != AndroidClientId) throw new ArgumentException("Unknown ObbeLio app identity.", nameof(clientId));
  this.clientId = clientId;
  // Only a bare https root passes. An origin with a "/app" path, a query, a fragment or
  // user:password credentials is refused, so the base address below always resolves directly under
  // the origin.
  if (origin.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(origin.UserInfo) || origin.AbsolutePath != "/" || !string.IsNullOrEmpty(origin.Query) || !string.IsNullOrEmpty(origin.Fragment)) throw new ArgumentException("Use a trusted HTTPS server origin, without a path or credentials.");
  Origin = origin;
  // Without a handler, redirects are not followed, cookies are not stored and gzip, deflate and
  // Brotli bodies are decompressed. A supplied handler is used as it is, and HttpClient disposes
  // it along with itself.
  http = new HttpClient(handler ?? new HttpClientHandler {
   AllowAutoRedirect = false, UseCookies = false,
   AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.Brotli
  }) { BaseAddress = new Uri(origin, "api/desktop/v1/"), Timeout = TimeSpan.FromSeconds(25) };
  // JSON is the default Accept value; the attachment download adds application/octet-stream to its
  // own request.
  http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
  // These two fixed version headers go out with every request, downloads and uploads included.
  http.DefaultRequestHeaders.Add("X-ObbeLio-Forms", "2");
  http.DefaultRequestHeaders.Add("X-ObbeLio-Employee-Fields", "2");
  http.DefaultRequestHeaders.UserAgent.ParseAdd(clientId == AndroidClientId ? "ObbeLio.Android/0.1.0" : "ObbeLio.Windows/0.1.0");
 }
 /// <summary>
 /// Passing null removes the Authorization header. Any other value is sent as a Bearer token on
 /// every later request.
 /// </summary>
 public void SetAccessToken(string? token) => http.DefaultRequestHeaders.Authorization = token is null ? null : new AuthenticationHeaderValue("Bearer", token);
 /// <summary>
 /// This starts the device sign-in, and PollSignInAsync then exchanges the returned device code.
 /// Both send this instance's client_id.
 /// </summary>
 public Task<DeviceAuthorization> StartSignInAsync(string deviceName, CancellationToken ct) => Send<DeviceAuthorization>(HttpMethod.Post, "auth/device", new { client_id=clientId, device_name=deviceName }, null, ct);
 /// <summary>
 /// The grant_type is the standard OAuth device-code grant URN, which the token endpoint expects
 /// when polling.
 /// </summary>
 public Task<TokenResponse> PollSignInAsync(string code, CancellationToken ct) => Send<TokenResponse>(HttpMethod.Post, "auth/token", new { client_id=clientId, device_code=code, grant_type="urn:ietf:params:oauth:grant-type:device_code" }, null, ct);
 public Task<PasswordSignInResult> PasswordSignInAsync(string email, string password, string deviceName, CancellationToken ct) => Send<PasswordSignInResult>(HttpMethod.Post, "auth/password", new { client_id=clientId, email, password, device_name=deviceName }, null, ct);
 /// <summary>
 /// This second step answers a challenge from PasswordSignInAsync. company_id may be null, and it
 /// is still sent as a field in the body.
 /// </summary>
 public Task<PasswordSignInResult> CompletePasswordSignInAsync(string challenge, string code, long? companyId, CancellationToken ct) => Send<PasswordSignInResult>(HttpMethod.Post, "auth/password/complete", new { client_id=clientId, challenge, code, company_id=companyId }, null, ct);
 public Task<CurrentSession> SessionAsync(CancellationToken ct) => Send<CurrentSession>(HttpMethod.Get, "session", null, null, ct);
 public Task<WorkspaceSummary> HomeAsync(CancellationToken ct) => Send<WorkspaceSummary>(HttpMethod.Get, "home", null, null, ct);
 /// <summary>
 /// page is appended only when it is above 1, so the first page always uses the bare search path.
 /// </summary>
 public Task<PageResult<EmployeeRow>> EmployeesAsync(string query, CancellationToken ct, int page = 1) => Send<PageResult<EmployeeRow>>(HttpMethod.Get, $"employees?search={Uri.EscapeDataString(query)}" + (page > 1 ? $"&page={page}" : ""), null, null, ct);
 public Task<PageResult<ProductRow>> ProductsAsync(string query, CancellationToken ct) => Send<PageResult<ProductRow>>(HttpMethod.Get, $"products?search={Uri.EscapeDataString(query)}", null, null, ct);
 /// <summary>
 /// category_id is added only for a positive id, and the page is clamped to at least 1. Both
 /// overloads produce a "products?" path, which on Android gets the catalogue currency header.
 /// </summary>
 public Task<PageResult<ProductRow>> ProductsAsync(string query, int page, CancellationToken ct, long? categoryId = null) =>
  Send<PageResult<ProductRow>>(HttpMethod.Get, $"products?search={Uri.EscapeDataString(query)}&page={Math.Max(1,page)}{(categoryId is > 0 ? "&category_id="+categoryId : "")}", null, null, ct);
 public Task<PageResult<DocumentRow>> DocumentsAsync(CancellationToken ct) => Send<PageResult<DocumentRow>>(HttpMethod.Get, "accounting/documents", null, null, ct);
 public Task<PageResult<BankRow>> BankAsync(CancellationToken ct) => Send<PageResult<BankRow>>(HttpMethod.Get, "accounting/bank-lines", null, null, ct);
 public Task<PageResult<JournalRow>> JournalsAsync(CancellationToken ct) => Send<PageResult<JournalRow>>(HttpMethod.Get, "accounting/journals", null, null, ct);
 public Task<PageResult<PayrollRow>> PayrollAsync(CancellationToken ct) => Send<PageResult<PayrollRow>>(HttpMethod.Get, "payroll", null, null, ct);
 public Task<Funds> FundsAsync(CancellationToken ct) => Send<Funds>(HttpMethod.Get, "dalnomex-pay/funds", null, null, ct);
 public Task<PageResult<TransferRow>> TransfersAsync(CancellationToken ct) => Send<PageResult<TransferRow>>(HttpMethod.Get, "dalnomex-pay/transfers", null, null, ct);
 public Task<IReadOnlyList<ReportDefinition>> ReportsAsync(CancellationToken ct) => Send<IReadOnlyList<ReportDefinition>>(HttpMethod.Get, "reports", null, null, ct);
 public Task<ReportResult> ReportAsync(string key, CancellationToken ct, string? period = null) => Send<ReportResult>(HttpMethod.Get, $"reports/{Uri.EscapeDataString(key)}" + (period is null ? "" : $"?period={Uri.EscapeDataString(period)}"), null, null, ct);
 public Task<IReadOnlyList<ReportDefinition>> WindowsReportsAsync(CancellationToken ct) => Send<IReadOnlyList<ReportDefinition>>(HttpMethod.Get, "reports?catalogue=2", null, null, ct);
 public Task<ReportResult> WindowsReportAsync(string key, string period, int page, CancellationToken ct) => Send<ReportResult>(HttpMethod.Get, $"reports/{Uri.EscapeDataString(key)}?catalogue=2&period={Uri.EscapeDataString(period)}&page={page}", null, null, ct);
 /// <summary>
 /// Both names delegate to the catalogue=2 report calls, so they reach the same endpoints with the
 /// same parameters.
 /// </summary>
 public Task<IReadOnlyList<ReportDefinition>> ReportCatalogueAsync(CancellationToken ct) => WindowsReportsAsync(ct);
 public Task<ReportResult> ReportPageAsync(string key, string period, int page, CancellationToken ct) => WindowsReportAsync(key, period, page, ct);
 /// <summary>
 /// The Idempotency-Key comes from the request's own OperationId rather than from a separate
 /// argument; the same is true for the next three calls.
 /// </summary>
 public Task<CommandResult> FundAsync(FundingRequest input, CancellationToken ct) => Send<CommandResult>(HttpMethod.Post, "dalnomex-pay/funding", input, input.OperationId, ct);
 public Task<CommandResult> WithdrawAsync(WithdrawalRequest input, CancellationToken ct) => Send<CommandResult>(HttpMethod.Post, "dalnomex-pay/withdrawals", input, input.OperationId, ct);
 public Task<SaleResult> CheckoutAsync(SaleRequest input, CancellationToken ct) => Send<SaleResult>(HttpMethod.Post, "sales", input, input.OperationId, ct);
 /// <summary>
 /// The draft id is taken from the upload itself, and the whole upload is also sent as the JSON
 /// body.
 /// </summary>
 public Task<DraftReceipt> UploadDraftAsync(DraftUpload input, CancellationToken ct) => Send<DraftReceipt>(HttpMethod.Post, $"drafts/{input.DraftId}", input, input.OperationId, ct);
 /// <summary>
 /// This is a DELETE, so it clears the read cache before the session is ended.
 /// </summary>
 public Task<CommandResult> LogoutAsync(CancellationToken ct) => Send<CommandResult>(HttpMethod.Delete, "session", null, null, ct);
 /// <summary>
 /// A null body sends no content at all, while any object, even new { }, is serialised with
 /// ApiJson.Options into a JSON body.
 /// </summary>
 private Task<T> Send<T>(HttpMethod method, string path, object? body, Guid? idempotency, CancellationToken ct) =>
  SendContent<T>(method, path, body is null ? null : JsonContent.Create(body, options: ApiJson.Options), idempotency, ct);
 /// <summary>
 /// This decides between the read cache and a direct send; both paths end in SendUncached.
 /// </summary>
 private Task<T> SendContent<T>(HttpMethod method, string path, HttpContent? content, Guid? idempotency, CancellationToken ct) {
  // Only GETs for which ReadPolicy.For returns a policy are cached, and only when a ReadCache is
  // set. Other GETs go straight to the server and clear nothing.
  if (method == HttpMethod.Get && ReadCache is { } cache && ReadPolicy.For(path) is not null) {
   string family = path.Split('?')[0];
   // For workspaces/catalog and workspaces/employees the cache key gets "native_employee_schema=2"
   // added, while the request path stays unchanged. "workspaces/catalog" is keyed as
   // "workspaces/catalog?native_employee_schema=2".
   string key = family is "workspaces/catalog" or "workspaces/employees" ? path + (path.Contains('?') ? "&" : "?") + "native_employee_schema=2" : path;
   // The cache receives a factory rather than a result, so the request runs only when the cache
   // calls it. No content is passed because cached calls are GETs.
   return cache.ReadAsync(key, cancellation => SendUncached<T>(method, path, null, idempotency, cancellation), ct);
  }
  // The cache is cleared before the write is sent, so even a write that later fails leaves the
  // cache empty.
  if (method != HttpMethod.Get) ReadCache?.Invalidate();
  return SendUncached<T>(method, path, content, idempotency, ct);
 }
 /// <summary>
 /// This performs the request and turns the reply into T, or throws ApiException with the server's
 /// error, message and correlation id.
 /// </summary>
 private async Task<T> SendUncached<T>(HttpMethod method, string path, HttpContent? content, Guid? idempotency, CancellationToken ct) {
  long measuredAt=System.Diagnostics.Stopwatch.GetTimestamp();
  using var request = new HttpRequestMessage(method, path);
  // Only Android GETs of the product list carry the currency header; the Windows identity never
  // sends it.
  if (clientId == AndroidClientId && method == HttpMethod.Get && path.StartsWith("products?", StringComparison.Ordinal))
   request.Headers.Add("X-ObbeLio-Catalogue-Currency", "1");
  // The request takes over the content, so disposing the request at the end of this method also
  // disposes the JSON or multipart body.
  request.Content = content;
  // Guid.ToString gives the hyphenated 36-character form, and that is the exact value the server
  // receives.
  if (idempotency is not null) request.Headers.Add("Idempotency-Key", idempotency.Value.ToString());
  // Reading stops at the headers, so the size and media-type checks can refuse a response before
  // its body is read.
  using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
  // The first of three marks is taken once headers arrive, with 0 bytes; "body" and "json" follow,
  // and an exception in between skips the later marks.
  ApiDiagnostics.Mark(path,method,"headers",measuredAt,0,(int)response.StatusCode);
  string? correlation = response.Headers.TryGetValues("X-Request-ID", out var ids) ? ids.FirstOrDefault() : null;
  long? length = response.Content.Headers.ContentLength;
  const long maximumResponseBytes = 8L * 1024 * 1024;
  // A declared length over 8,388,608 bytes is refused at once. An undeclared length is limited in
  // the loop below.
  if (length is > maximumResponseBytes) throw new ApiException(502, "oversize", "The server response is too large.", correlation);
  string? media = response.Content.Headers.ContentType?.MediaType;
  const string json = "application/json";
  // A response that is neither JSON nor problem+json throws before its body is read. A 404 of that
  // kind gets the "not installed" message, because that status suggests the route itself is
  // missing.
  if (media != json && media != "application/problem+json") throw new ApiException((int)response.StatusCode, "invalid_response", response.StatusCode == System.Net.HttpStatusCode.NotFound?"Desktop access is not installed on this server yet.":"The server did not return a valid API response. Please sign in again or contact support.", correlation);
  using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
  using var bounded = new MemoryStream();
  byte[] buffer = new byte[16 * 1024];
  int read;
  while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0) {
   // The check runs before each write, so at most 8 MiB is ever buffered, whatever Content-Length
   // claimed.
   if (bounded.Length + read > maximumResponseBytes)
    throw new ApiException(502, "oversize", "The server response is too large.", correlation);
   await bounded.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
  }
  // The buffer is rewound because the writes left its position at the end and ParseAsync reads
  // from the current position.
  bounded.Position = 0;
  ApiDiagnostics.Mark(path,method,"body",measuredAt,bounded.Length,(int)response.StatusCode);
  // The "json" mark below measures from here, so it covers parsing and deserialisation but not the
  // network time.
  long parseStarted=System.Diagnostics.Stopwatch.GetTimestamp();
  // A depth limit of 32 refuses deeply nested replies. An empty or malformed body raises
  // JsonException here rather than ApiException, for successes and failures alike.
  using var document = await JsonDocument.ParseAsync(bounded, new JsonDocumentOptions { MaxDepth = 32 }, ct).ConfigureAwait(false);
  if (!response.IsSuccessStatusCode) {
   var root = document.RootElement;
   // A missing or non-string field falls back to "request_failed" and a generic message, while the
   // real status code is still kept.
   string error = root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "request_failed";
   string message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()! : "The operation could not be completed.";
   throw new ApiException((int)response.StatusCode, error, message, correlation);
  }
  // A JSON literal null, or any body that deserialises to null, becomes a 502 "empty_response"
  // instead of a null result.
  T value = document.RootElement.Deserialize<T>(ApiJson.Options) ?? throw new ApiException(502, "empty_response", "The server returned an empty response.", correlation);
  ApiDiagnostics.Mark(path,method,"json",parseStarted,bounded.Length,(int)response.StatusCode);
  return value;
 }
 /// <summary>
 /// A sign-in address passes only if it is absolute https, uses the same host and port as Origin
 /// and carries no user info. Its path and query are not restricted.
 /// </summary>
 public void ValidateVerificationUri(string value) {
  if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != Origin.Host || uri.Port != Origin.Port || !string.IsNullOrEmpty(uri.UserInfo))
   throw new ApiException(502,"untrusted_signin","The server supplied an untrusted sign-in address.",null);
 }
 /// <summary>
 /// This disposes the HttpClient and, through it, the handler, including one passed to the
 /// constructor. The instance cannot send anything afterwards.
 /// </summary>
 public void Dispose() => http.Dispose();
 public Task<PolicyHealth> PayrollHealthAsync(string period, int page, string search, CancellationToken ct) => Send<PolicyHealth>(HttpMethod.Get, $"payroll/health?period={Uri.EscapeDataString(period)}&page={page}&search={Uri.EscapeDataString(search)}", null, null, ct);
 /// <summary>
 /// employee_id is appended only for a non-null employee, as in CoverageAsync, which takes the same
 /// pack, date and category.
 /// </summary>
 public Task<PolicyTermForm> PolicyTermsAsync(long pack, string date, string category, long? employee, CancellationToken ct) => Send<PolicyTermForm>(HttpMethod.Get, $"payroll/policy-terms?pack={pack}&date={Uri.EscapeDataString(date)}&category={Uri.EscapeDataString(category)}"+(employee is null?"":$"&employee_id={employee}"), null, null, ct);
 public Task<WorkIdDirectory> WorkIdDirectoryAsync(string search, int page, CancellationToken ct) => Send<WorkIdDirectory>(HttpMethod.Get, $"work-ids?page={page}&search={Uri.EscapeDataString(search)}", null, null, ct);
 public Task<EmployeeWorkIds> EmployeeWorkIdsAsync(long employee, int page, CancellationToken ct) => Send<EmployeeWorkIds>(HttpMethod.Get, $"work-ids/{employee}?page={page}", null, null, ct);
 /// <summary>
 /// Issuing a card is idempotent on the operation Guid, whereas revoking carries no key and sends
 /// only the reason.
 /// </summary>
 public Task<WorkIdCard> IssueWorkIdAsync(long employee, WorkIdIssue input, Guid operation, CancellationToken ct) => Send<WorkIdCard>(HttpMethod.Post, $"work-ids/{employee}", input, operation, ct);
 public Task<WorkIdRevocation> RevokeWorkIdAsync(long employee, long card, string reason, CancellationToken ct) => Send<WorkIdRevocation>(HttpMethod.Post, $"work-ids/{employee}/{card}/revoke", new {reason}, null, ct);
 public Task<WorkIdPdf> WorkIdPdfAsync(long employee, long card, CancellationToken ct) => Send<WorkIdPdf>(HttpMethod.Get, $"work-ids/{employee}/{card}/pdf", null, null, ct);
 public Task<WorkspaceOverview> WorkspaceOverviewAsync(string group, CancellationToken ct) => Send<WorkspaceOverview>(HttpMethod.Get, $"workspaces/modules/{Uri.EscapeDataString(group)}/overview", null, null, ct);
 public Task<QuotationReview> QuotationPreviewAsync(long? id, Dictionary<string, object?> values, CancellationToken ct) => Send<QuotationReview>(HttpMethod.Post, "workspaces/quotations/preview", new { id, values }, null, ct);
 /// <summary>
 /// The switch is evaluated when the method is called, so an unknown resource throws at once.
 /// Quotations reuse QuotationPreviewAsync with a null id, and invoices send only the values.
 /// </summary>
 public Task<QuotationReview> BusinessDocumentPreviewAsync(string resource, Dictionary<string, object?> values, CancellationToken ct) =>
  resource switch {
   "quotations" => QuotationPreviewAsync(null, values, ct),
   "invoices" => Send<QuotationReview>(HttpMethod.Post, "workspaces/invoices/preview", new { values }, null, ct),
   _ => throw new ArgumentException("Choose an invoice or quotation.", nameof(resource)) };
 public Task<WorkspaceCatalog> WorkspaceCatalogAsync(CancellationToken ct) => Send<WorkspaceCatalog>(HttpMethod.Get, "workspaces/catalog", null, null, ct);
 public Task<RecordConnectionsResult> ConnectionsAsync(string resource,long id,CancellationToken ct)=>Send<RecordConnectionsResult>(HttpMethod.Get,$"workspaces/{Uri.EscapeDataString(resource)}/{id}/connections",null,null,ct);
 public Task<LinkedRecordDraft> ProjectInvoiceDraftAsync(long project, CancellationToken ct) =>
  Send<LinkedRecordDraft>(HttpMethod.Get, $"workspaces/projects/{project}/invoice-draft", null, null, ct);
 /// <summary>
 /// The project id in the path is taken from source.Id, and the whole source goes in the body next
 /// to the values.
 /// </summary>
 public Task<LinkedInvoicePreview> ProjectInvoicePreviewAsync(RecordSource source, IReadOnlyDictionary<string, object?> values, CancellationToken ct) =>
  Send<LinkedInvoicePreview>(HttpMethod.Post, $"workspaces/projects/{source.Id}/invoice-preview", new { source, values }, null, ct);
 /// <summary>Fetches the offer-to-employee hire draft.</summary>
 public Task<LinkedRecordDraft> HireDraftAsync(long offer, CancellationToken ct) =>
  Send<LinkedRecordDraft>(HttpMethod.Get, $"workspaces/offers/{offer}/hire-draft", null, null, ct);
 /// <summary>Fetches a quotation-to-invoice draft.</summary>
 public Task<LinkedRecordDraft> InvoiceDraftAsync(long quotation, CancellationToken ct) =>
  Send<LinkedRecordDraft>(HttpMethod.Get, $"workspaces/quotations/{quotation}/invoice-draft", null, null, ct);
 public Task<ResourcePage> ResourceAsync(string resource, string query, int page, CancellationToken ct) => Send<ResourcePage>(HttpMethod.Get, $"workspaces/{Uri.EscapeDataString(resource)}?page={page}&search={Uri.EscapeDataString(query)}", null, null, ct);
 public Task<ResourceDetail> RecordAsync(string resource, long id, CancellationToken ct) => Send<ResourceDetail>(HttpMethod.Get, $"workspaces/{Uri.EscapeDataString(resource)}/{id}", null, null, ct);
 /// <summary>
 /// include is joined with commas and escaped as one value, so ["a","b"] becomes "include=a%2Cb". A
 /// null list still sends an empty "include=".
 /// </summary>
 public Task<LookupResult> LookupAsync(string key, string query, CancellationToken ct, IReadOnlyList<string>? include = null) => Send<LookupResult>(HttpMethod.Get, $"workspaces/lookups/{Uri.EscapeDataString(key)}?search={Uri.EscapeDataString(query)}&include={Uri.EscapeDataString(string.Join(",", include??Array.Empty<string>()))}", null, null, ct);
 /// <summary>
 /// This follows the same cancel pattern as the other operation calls, but with no "/cancel"
 /// suffix: a POST with an empty object cancels, and a GET reads the state.
 /// </summary>
 public Task<ResourceOperation> RecordOperationAsync(Guid operation, bool cancel, CancellationToken ct) => Send<ResourceOperation>(cancel ? HttpMethod.Post : HttpMethod.Get, $"workspaces/operation/{operation}", cancel ? new { } : null, null, ct);
 public Task<BusinessSearchResult> SearchWorkspaceAsync(string query, CancellationToken ct) => Send<BusinessSearchResult>(HttpMethod.Get, $"workspaces/search?q={Uri.EscapeDataString(query)}", null, null, ct);
 /// <summary>
 /// An existing record is PUT to its id path, except employees, which are always POSTed, even to
 /// ".../employees/{id}". The body always holds revision, values and source, even when revision or
 /// source is null.
 /// </summary>
 public Task<ResourceSaved> SaveRecordAsync(string resource, long? id, string? revision, IReadOnlyDictionary<string, object?> values, Guid operation, CancellationToken ct, RecordSource? source = null) => Send<ResourceSaved>(id is not null && resource!="employees"?HttpMethod.Put:HttpMethod.Post, "workspaces/"+Uri.EscapeDataString(resource)+(id is null?"":"/"+id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)), new { revision, values, source }, operation, ct);
}
