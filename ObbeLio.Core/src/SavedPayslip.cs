namespace ObbeLio.Core;

/// <summary>
/// Money totals are kept as strings, not numbers. Accounts defaults to null, so callers that omit
/// it get no accounts.
/// </summary>
public sealed record SavedPayslip(long Id, string Employee, string EmployeeCode, string Period, string From, string To, string Currency, string Status, string Purpose, string PaidOn, string Gross, string Net, string Deductions, string Evidence, long? CalculationId, string? CalculationDigest, IReadOnlyList<PayslipSection> Sections, PayslipAccounts Accounts = null!, bool CanCorrect = false, long? OriginalPayslipId = null, long? CorrectionId = null);

/// <summary>One figure of a saved payslip: as the employee is paid, as the bank was sent it, and any hardship note.</summary>
public sealed record SavedPayslipValue(string Label, string Employee, string Bank, string Hardship);

/// <summary>
/// A paid payslip's saved files: the payslip PDF, the salary and loan entries of its bank files
/// with their sizes, and the hardship letter where one was written. Name is the file name without
/// its extension; the PDFs arrive Base64-encoded.
/// </summary>
public sealed record SavedPayslipFiles(long Id, string Employee, string Period, string PaymentLabel, string Name, IReadOnlyList<SavedPayslipValue> Values,
    IReadOnlyList<PayslipSection> Sections, byte[] Pdf, long PdfSize, IReadOnlyList<OfxEntry> SalaryEntries, long SalaryFileSize,
    IReadOnlyList<OfxEntry> LoanEntries, long LoanFileSize, byte[]? HardshipPdf = null, string? HardshipFile = null, long? HardshipPdfSize = null)
{
    /// <summary>
    /// The checks a Work ID PDF gets: a safe file name of at most 120 characters ending ".pdf",
    /// at most 5 MiB and the "%PDF-" header.
    /// </summary>
    public static void CheckPdf(string fileName, byte[] bytes)
    {
        if (string.IsNullOrWhiteSpace(fileName) || fileName.Length > 120 || !fileName.EndsWith(".pdf", StringComparison.Ordinal) || fileName.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_' or '.')))
            throw new InvalidDataException("ObbeLio did not return a valid payslip filename.");
        if (bytes.Length > 5 * 1024 * 1024 || !bytes.AsSpan().StartsWith("%PDF-"u8))
            throw new InvalidDataException("ObbeLio did not return a valid payslip PDF.");
    }
}
