#nullable enable
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Internal, in-memory input for one local package import. Acquisition state, locators, search
/// indexes, graph snapshots, signed URLs, and tokens are deliberately absent here. The raw speed
/// arrays stay on a separate explicit surface instead of turning the whole request hash into a
/// content hash of every label.
/// </summary>
internal sealed record OrganizationPackageImportCapture(
    OrganizationLayoutDesign Design,
    OrganizationPackageProvenance Provenance,
    PackageLicenseDisposition LicenseDisposition,
    CrewHistoryInspection Crew,
    PackageSavedStateSnapshot SavedState)
{
    /// <summary>
    /// Starts as Empty rather than a default array, so a capture without speed data enumerates to
    /// nothing instead of throwing. Record equality compares these arrays by reference, not
    /// content.
    /// </summary>
    internal ImmutableArray<NativeLocomotiveSpeedLibrary> SpeedLibraries { get; init; } = ImmutableArray<NativeLocomotiveSpeedLibrary>.Empty;

    /// <summary>
    /// Both note lists share the same Empty default.
    /// </summary>
    internal ImmutableArray<string> PlacesNotes { get; init; } = ImmutableArray<string>.Empty;

    internal ImmutableArray<string> RestrictionNotes { get; init; } = ImmutableArray<string>.Empty;
}
