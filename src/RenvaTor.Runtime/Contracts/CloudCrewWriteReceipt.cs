/*
 * Immutable record holding one boolean, AuthorityFencePending; two receipts are equal when that
 * flag matches.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record CloudCrewWriteReceipt(bool AuthorityFencePending);
