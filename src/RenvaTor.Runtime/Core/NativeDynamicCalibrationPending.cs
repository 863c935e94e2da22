/*
 * Immutable record with value equality that holds identifiers, hashes, revision counters,
 * direction and start position.
 */
using System;

namespace RenvaTor.Runtime.Core;
/// <summary>
/// Callers may omit BaselineIdentity, and it is then null.
/// </summary>
internal sealed record NativeDynamicCalibrationPending(Guid TrainId, Guid RuntimeId, string FormationHash, long FormationRevision, string CommandHash, long CommandGeneration, bool Forward, Guid StartBlockId, long StartTimestamp, DateTimeOffset StartUtc, string? BaselineIdentity = null);
