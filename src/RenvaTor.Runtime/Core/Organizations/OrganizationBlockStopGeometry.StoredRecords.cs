/*
 * Declares three private immutable positional records nested in the static partial
 * OrganizationBlockStopGeometry class, visible only to its other partial parts.
 */
namespace RenvaTor.Runtime.Core.Organizations
{
    using System.Collections.Immutable;

    internal static partial class OrganizationBlockStopGeometry
    {
        /// <summary>
        /// Pairs one edit with the definition revision, operator id, UTC timestamp, SHA-256 string
        /// and source list kept alongside it.
        /// </summary>
        private sealed record StoredBinding(
            OrganizationBlockStopGeometryEdit Edit,
            long DefinitionRevision,
            Guid OperatorId,
            DateTimeOffset RecordedAtUtc,
            string BindingSha256,
            ImmutableArray<OrganizationBlockStopGeometrySource> Sources);

        /// <summary>
        /// Groups a placement list with its schema version and its organization and layout ids.
        /// </summary>
        private sealed record StoredPlacements(
            int SchemaVersion,
            Guid OrganizationId,
            Guid LayoutId,
            ImmutableArray<OrganizationBlockStopPlacement> Placements);

        /// <summary>
        /// Holds one source together with a count, a marker flag and a signature string.
        /// </summary>
        private sealed record ParsedSource(
            OrganizationBlockStopGeometrySource Source,
            int Count,
            bool HasMarkers,
            string Signature);
    }
}
