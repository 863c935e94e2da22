namespace NorraTia.RenvaTor.Contracts;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// Provider-authored signed identity bindings carried in the package
/// manifest. These fields bind private editorial state and a shared
/// capability rulebook cannot move across restore/install targets without
/// invalidating the already sealed package.
/// </summary>
public sealed record OperatePackageSignedIdentityProjection(
    [property: JsonPropertyName("organizationId")] Guid OrganizationId,
    [property: JsonPropertyName("layoutId")] Guid LayoutId,
    [property: JsonPropertyName("packageNonce")] string PackageNonce,
    [property: JsonPropertyName("originalExportedAtUtc")]
    DateTimeOffset OriginalExportedAtUtc,
    // The manifest version and the state-data key-set version.
    [property: JsonPropertyName("manifestSchemaVersion")]
    int ManifestSchemaVersion,
    [property: JsonPropertyName("stateDataSchemaVersion")]
    int StateDataSchemaVersion,
    [property: JsonPropertyName("containerFormatVersion")]
    int ContainerFormatVersion,
    [property: JsonPropertyName("baseLayoutRevision")] long BaseLayoutRevision,
    [property: JsonPropertyName("editorialBaseSha256")]
    string EditorialBaseSha256,
    [property: JsonPropertyName("rulesSectionSha256")]
    string RulesSectionSha256,
    [property: JsonPropertyName("boundInstallId")] Guid? BoundInstallId,
    [property: JsonPropertyName("crewAuthorityBound")]
    bool CrewAuthorityBound,
    [property: JsonPropertyName("crewAuthorityLocallyAnchored")]
    bool CrewAuthorityLocallyAnchored);
