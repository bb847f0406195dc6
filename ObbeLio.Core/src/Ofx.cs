using System.Globalization;
using System.Security;
using System.Text;

namespace ObbeLio.Core;

/// <summary>One bank line of a saved payslip: its id, the date paid (yyyy-MM-dd), the amount paid out, the payee, a memo, and the bank and account it is paid from.</summary>
public sealed record OfxEntry(string Id, string Date, decimal Amount, string Name, string Memo, string BankId, string AccountId);

/// <summary>
/// Writes bank entries as an OFX 2.2 response in ZMW for a bank or accounting import: the sign-on,
/// then one statement for each account the entries are paid from. Each amount is paid out, so it
/// is written as a debit with a negative amount; as the entries carry no balance, the ledger
/// balance is their total on the last date. With no entries there is the sign-on alone.
/// </summary>
public sealed class Ofx
{
    public string Document(IEnumerable<OfxEntry> entries)
    {
        var list = entries.ToList();
        string Date(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string Text(string text, int length) => SecurityElement.Escape(text.Length > length ? text[..length] : text);
        const string Success = "<STATUS><CODE>0</CODE><SEVERITY>INFO</SEVERITY></STATUS>";
        var text = new StringBuilder();
        text.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<?OFX OFXHEADER=\"200\" VERSION=\"220\" SECURITY=\"NONE\" OLDFILEUID=\"NONE\" NEWFILEUID=\"NONE\"?>\n");
        text.Append("<OFX><SIGNONMSGSRSV1><SONRS>").Append(Success).Append("<DTSERVER>").Append(DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)).Append("</DTSERVER><LANGUAGE>ENG</LANGUAGE></SONRS></SIGNONMSGSRSV1>");
        if (list.Count > 0) text.Append("\n<BANKMSGSRSV1>");
        foreach (var account in list.GroupBy(e => (e.BankId, e.AccountId)))
        {
            var last = account.Max(e => Date(e.Date));
            text.Append("\n<STMTTRNRS><TRNUID>0</TRNUID>").Append(Success).Append("<STMTRS><CURDEF>ZMW</CURDEF><BANKACCTFROM><BANKID>").Append(SecurityElement.Escape(account.Key.BankId))
                .Append("</BANKID><ACCTID>").Append(SecurityElement.Escape(account.Key.AccountId)).Append("</ACCTID><ACCTTYPE>CHECKING</ACCTTYPE></BANKACCTFROM><BANKTRANLIST><DTSTART>")
                .Append(account.Min(e => Date(e.Date))).Append("</DTSTART><DTEND>").Append(last).Append("</DTEND>");
            foreach (var entry in account)
                text.Append("\n<STMTTRN><TRNTYPE>DEBIT</TRNTYPE><DTPOSTED>").Append(Date(entry.Date)).Append("</DTPOSTED><TRNAMT>")
                    .Append((-entry.Amount).ToString("0.00", CultureInfo.InvariantCulture)).Append("</TRNAMT><FITID>").Append(Text(entry.Id, 255))
                    .Append("</FITID><NAME>").Append(Text(entry.Name, 32)).Append("</NAME><MEMO>").Append(Text(entry.Memo, 255)).Append("</MEMO></STMTTRN>");
            text.Append("\n</BANKTRANLIST><LEDGERBAL><BALAMT>").Append((-account.Sum(e => e.Amount)).ToString("0.00", CultureInfo.InvariantCulture))
                .Append("</BALAMT><DTASOF>").Append(last).Append("</DTASOF></LEDGERBAL></STMTRS></STMTTRNRS>");
        }
        if (list.Count > 0) text.Append("\n</BANKMSGSRSV1>");
        text.Append("</OFX>\n");
        return text.ToString();
    }
}
