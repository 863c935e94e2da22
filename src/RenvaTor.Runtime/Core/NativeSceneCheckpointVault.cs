/*
 * Carries the outcome of an automation checkpoint capture, namely the request, the checkpoint, the
 * optional committed generation, the persistence status, the carried sections and the reason. It
 * also carries lineage metadata naming the counters and flagmen a checkpoint covers.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json;
namespace RenvaTor.Runtime.Core;
internal sealed record AutomationCheckpointCaptureReceipt(
    Guid RequestId, SavedCheckpointReference Checkpoint, long? CommittedGeneration,
    AutomationCheckpointCaptureReceipt.Persistence Status,
    ImmutableArray<string> CarriedSections, string Reason)
{
    /// <summary>
    /// Explicit values pin the numeric codes, and Refused being zero makes default(Persistence)
    /// read as refused.
    /// </summary>
    internal enum Persistence
    {
        Refused = 0,
        CommittedDirty = 1,
        Resealed = 2,
        ReconciliationRequired = 3,
    }
}
internal sealed record AutomationCheckpointLineage(
    int MetadataVersion, Guid LayoutId, SavedCheckpointReference Checkpoint,
    AutomationLineage Lineage, DateTimeOffset AutomationCapturedAtUtc,
    ImmutableHashSet<Guid> CoveredCounters, ImmutableHashSet<Guid> CoveredFlagmen);
