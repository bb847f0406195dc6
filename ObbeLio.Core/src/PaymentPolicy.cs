/*
 * Payment state rules: which states are unresolved, and approval only when explicitly allowed, by
 * a non-requester, in requested or needs_review.
 */
namespace ObbeLio.Core;
public static class PaymentPolicy
{ public static bool IsUnresolved(string state)=>state is "unknown" or "checking" or "processing" or "submitted"; public static bool CanApprove(long requesterId,long actorId,bool explicitlyAllowed,string state)=>explicitlyAllowed&&requesterId!=actorId&&state is "requested" or "needs_review"; }
