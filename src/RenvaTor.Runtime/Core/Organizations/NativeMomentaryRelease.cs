/*
 * Immutable record pairing a rule id and target id with three text values.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeMomentaryRelease(
    Guid RuleId,
    Guid TargetId,
    string Function,
    string Cause,
    string Refusal);
