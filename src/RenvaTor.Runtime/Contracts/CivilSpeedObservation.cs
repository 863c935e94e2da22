namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Provides the civil speed observation record contract.
/// </summary>
/// <param name="Matched">Supplies the matched value.</param>
/// <param name="MaximumSpeedMph">Supplies the max speed mph value.</param>
/// <param name="Reason">Supplies the reason value.</param>
/// <param name="SourceKind">Supplies the source kind value.</param>
/// <param name="SourceDigest">Supplies the source digest value.</param>
/// <param name="LimitingElementId">Supplies the limiting element id value.</param>
/// <param name="LimitingElementName">Supplies the limiting element name value.</param>
/// <param name="CurrentSpeedMph">Supplies the current speed mph value.</param>
/// <param name="CurrentSpeedProvenance">Supplies the current speed provenance value.</param>
/// <param name="SourceCitations">Supplies the source citations value.</param>
public sealed record CivilSpeedObservation(
    bool? Matched,
    decimal? MaximumSpeedMph,
    string Reason,
    string SourceKind,
    string SourceDigest,
    Guid? LimitingElementId,
    string LimitingElementName,
    decimal? CurrentSpeedMph,
    string CurrentSpeedProvenance,
    System.Collections.Immutable.ImmutableArray<string> SourceCitations
    )
    {
        /// <summary>
        /// Gets or initializes the limiting vehicle.
        /// </summary>
        public string LimitingVehicle { get; init; }
    }
