using System.Globalization;
using System.Security;
using System.Text;

namespace ObbeLio.Core;

/// <summary>One bank line of a saved payslip: its id, the date paid (yyyy-MM-dd), the amount paid out, the payee and a memo.</summary>
public sealed record OfxEntry(string Id, string Date, decimal Amount, string Name, string Memo);

/// <summary>
/// Writes bank entries as an OFX 2.2 statement in ZMW for a bank or accounting import. Each amount
/// is paid out, so it is written as a debit with a negative amount.
/// </summary>
public sealed class Ofx
{
    public string Document(IEnumerable<OfxEntry> entries)
    {
        var list = entries.ToList();
        string Date(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string Text(string text, int length) => SecurityElement.Escape(text.Length > length ? text[..length] : text);
        var text = new StringBuilder();
        text.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<?OFX OFXHEADER=\"200\" VERSION=\"220\" SECURITY=\"NONE\" OLDFILEUID=\"NONE\" NEWFILEUID=\"NONE\"?>\n");
        text.Append("<OFX><BANKMSGSRSV1><STMTTRNRS><TRNUID>0</TRNUID><STATUS><CODE>0</CODE><SEVERITY>INFO</SEVERITY></STATUS><STMTRS><CURDEF>ZMW</CURDEF><BANKTRANLIST>");
        if (list.Count > 0) text.Append("<DTSTART>").Append(list.Min(e => Date(e.Date))).Append("</DTSTART><DTEND>").Append(list.Max(e => Date(e.Date))).Append("</DTEND>");
        foreach (var entry in list)
            text.Append("\n<STMTTRN><TRNTYPE>DEBIT</TRNTYPE><DTPOSTED>").Append(Date(entry.Date)).Append("</DTPOSTED><TRNAMT>")
                .Append((-entry.Amount).ToString("0.00", CultureInfo.InvariantCulture)).Append("</TRNAMT><FITID>").Append(Text(entry.Id, 255))
                .Append("</FITID><NAME>").Append(Text(entry.Name, 32)).Append("</NAME><MEMO>").Append(Text(entry.Memo, 255)).Append("</MEMO></STMTTRN>");
        text.Append("\n</BANKTRANLIST></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>\n");
        return text.ToString();
    }
}
