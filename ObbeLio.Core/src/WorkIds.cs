/*
 * Immutable records carry Work ID employees, directory pages, cards, and issue and revocation
 * requests. Only the PDF record has logic: it checks its name and decoded content before returning
 * bytes.
 */
namespace ObbeLio.Core;

public sealed record WorkIdEmployee(long Id,string Name,string? StaffNumber=null,string? Position=null);

public sealed record WorkIdDirectory(IReadOnlyList<WorkIdEmployee> Items,int Page,int Pages);

public sealed record WorkIdCard(long Id,string Status,string IssueDate,string ExpiryDate,string TemplateName,IReadOnlyList<string> PublicFields,bool PhotoAuthorized,string RevocationReason);

public sealed record EmployeeWorkIds(WorkIdEmployee Employee,WorkIdCard Current,IReadOnlyList<WorkIdCard> History,int Page,int Pages,bool CanIssue,bool CanRevoke,string Today);

public sealed record WorkIdIssue(string IssueDate,string ExpiryDate,long? ExpectedCurrent,IReadOnlyList<string> PublicFields,bool PhotoAuthorized,bool ReplaceCurrent,bool ConfirmIssue);

public sealed record WorkIdRevocation(string Status);

public sealed record WorkIdPdf(string FileName,string MimeType,string Base64)
{
    public byte[] ReadBytes(){
        // The MIME type must be application/pdf. The name must be at most 120 characters, run from
        // work-id- to .pdf, and hold only ASCII letters, digits, hyphen, underscore or dot, so
        // work-id-7.pdf passes but a name with a slash fails.
        if(MimeType!="application/pdf"||string.IsNullOrWhiteSpace(FileName)||FileName.Length>120||!FileName.StartsWith("work-id-",StringComparison.Ordinal)||!FileName.EndsWith(".pdf",StringComparison.Ordinal)||FileName.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not ('-' or '_' or '.')))
            throw new InvalidDataException("ObbeLio did not return a valid Work ID filename.");
        var bytes=Convert.FromBase64String(Base64);
        // Malformed Base64 has already thrown FormatException above. Content over 5 MiB (5,242,880
        // bytes) or not starting with %PDF- is rejected.
        if(bytes.Length>5*1024*1024||!bytes.AsSpan().StartsWith("%PDF-"u8))
            throw new InvalidDataException("ObbeLio did not return a valid Work ID PDF.");
        return bytes;
    }
}
