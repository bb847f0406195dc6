/*
 * Immutable records that carry retail administration data: barcodes, a settings-terminals-barcodes
 * snapshot, admin requests and receipts, and collection requests with their items.
 */
namespace ObbeLio.Core;
public sealed record RetailBarcode(long Id,long ProductId,string Product,string Barcode,string Symbology,bool Primary);
public sealed record RetailAdministration(RetailSettings Settings,IReadOnlyList<RetailTill> Terminals,PageResult<RetailBarcode> Barcodes);
/// <summary>
/// Values is a mutable dictionary of untyped objects, and record equality compares it by reference,
/// not by contents.
/// </summary>
public sealed record RetailAdminRequest(string Kind,long Id,Dictionary<string,object> Values);
public sealed record RetailAdminReceipt(string Kind,long Id,string Message);
public sealed record RetailAdminOperation(bool Confirmed,bool Cancelled,RetailAdminReceipt Receipt);
public sealed record RetailCollectionRequest(string Quote,IReadOnlyList<RetailLine> Lines,long?CustomerId,string Note,string Phone);
public sealed record RetailCollectionItem(long ProductId,string Name,decimal Quantity,decimal Total);
