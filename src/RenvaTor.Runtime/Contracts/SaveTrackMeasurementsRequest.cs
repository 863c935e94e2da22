/*
 * Immutable request record that carries a batch of measurement edits plus two expected revision
 * numbers.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Offset defaults to zero and Filter to null when callers omit them.
/// </summary>
public sealed record SaveTrackMeasurementsRequest(Guid MountId, Guid LayoutId, long ExpectedCatalogRevision, long ExpectedDefinitionRevision, ImmutableArray<TrackMeasurementEdit> Edits, int Offset = 0, string? Filter = null);
