/*
 * Immutable record shapes for an employee attachment, one employment case row, a page of case rows
 * with page count and total, and option lists.
 */
namespace ObbeLio.Core;
public sealed record EmployeeAttachment(string FileName,byte[] Bytes);
public sealed record EmploymentCaseRow(long Id,long EmployeeId,string Employee,string Kind,string Status,string StartsOn,string DueOn,int Revision,long ManagerId,bool CanManage);
public sealed record EmploymentIndex(int Page,int Pages,int Total,IReadOnlyList<EmploymentCaseRow> Cases);
public sealed record EmploymentOptions(IReadOnlyList<LeaveChoice> People,IReadOnlyList<LeaveChoice> Packs,bool CanManage=false);
