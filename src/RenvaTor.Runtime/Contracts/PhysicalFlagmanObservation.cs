/*
 * Carries one flagman's identifier, its known and retained-on flags, and a reason text.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalFlagmanObservation(Guid FlagmanId, bool Known, bool RetainedOn, string Reason);
