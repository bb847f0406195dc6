using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObbeLio.Core;

public sealed record RetailReturnPreviewLine(long SaleItemId, string Name, decimal Quantity, decimal Total);
public sealed record RetailReturnPreview(long SaleId, string Revision, decimal Subtotal, decimal Tax, decimal Total,
    IReadOnlyList<RetailReturnPreviewLine> Items);
public sealed record RetailTaskOperation(bool Confirmed, bool Cancelled, RetailTaskReceipt? Receipt);
public sealed record RetailReceiptFile(string FileName, string ContentType, string Base64)
{
    /// <summary>
    /// Checks the metadata first, then decodes and checks the content. Any failure throws
    /// InvalidDataException, except malformed Base64, where Convert throws FormatException.
    /// </summary>
    public byte[] VerifiedBytes()
    {
        // The 6 MiB cap on the encoded text bounds the decode. The name may hold only ASCII
        // letters, digits, '-', '_' and '.', up to 150 characters, and must end in .pdf in any
        // case.
        if (ContentType != "application/pdf" || Base64.Length > 6 * 1024 * 1024 ||
            string.IsNullOrWhiteSpace(FileName) || FileName.Length > 150 ||
            FileName.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_' or '.')) ||
            !FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The receipt file is invalid.");
        byte[] bytes = Convert.FromBase64String(Base64);
        // The decoded size is capped at 4 MiB, and the first five bytes must be the PDF header
        // "%PDF-".
        if (bytes.Length < 5 || bytes.Length > 4 * 1024 * 1024 || bytes[0] != '%' || bytes[1] != 'P' || bytes[2] != 'D' || bytes[3] != 'F' || bytes[4] != '-')
            throw new InvalidDataException("The server did not return a PDF receipt.");
        return bytes;
    }
}
public sealed record RetailScannerPair(string SessionId, long LastSequence, string Url, string QrDataUri,
    bool Reused, string ExpiresAt);
/// <summary>
/// The defaults let an inactive state be built from Active alone.
/// </summary>
public sealed record RetailScannerState(bool Active, string? SessionId = null, long LastSequence = 0, string? ExpiresAt = null);
