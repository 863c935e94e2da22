/*
 * Records for a restricted report and for its logged event, which repeats the report's fields with
 * a sequence, session, reporter and time.
 */
using System;

namespace RenvaTor.Runtime.Contracts
{
    public sealed record PhysicalRestrictedReport(
        Guid EncounterId,
        long ExpectedRevision,
        string Kind,
        double? VisibleDistanceMm = null,
        Guid? TargetTrainId = null);

    public sealed record PhysicalRestrictedReportEvent(
        long Sequence,
        Guid EncounterId,
        Guid PhysicalSessionId,
        Guid ReporterUserId,
        DateTimeOffset AtUtc,
        string Kind,
        double? VisibleDistanceMm,
        Guid? TargetTrainId)
    {
        /// <summary>
        /// Init-only and outside the positional constructor, so it stays null unless an object
        /// initializer sets it.
        /// </summary>
        public string? SourceRequirementSha256 { get; init; }
    }
}
