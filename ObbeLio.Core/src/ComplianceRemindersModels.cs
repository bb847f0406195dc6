/*
 * Immutable records for a compliance reminder, with its dates kept as strings, and for a feed that
 * holds a reminder list with Page, Pages and Count.
 */
using System.Collections.Generic;

namespace ObbeLio.Core;
public sealed record ComplianceReminder(long Id, string Period, string RemindedOn,
    string DueOn, string Title, string Agency, string Message);

public sealed record ComplianceReminderFeed(IReadOnlyList<ComplianceReminder> Items,
    int Page, int Pages, int Count);
