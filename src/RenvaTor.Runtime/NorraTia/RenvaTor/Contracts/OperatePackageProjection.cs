/*
 * Declares immutable records for an operate package and its license, each property bound to a
 * fixed camelCase JSON name. The package record nests the license and signed-identity records and
 * keeps named constants for its schema version, source and operating-window fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// The property: target puts JsonPropertyName on the generated property rather than the constructor
/// parameter, so System.Text.Json uses these names when serializing.
/// </summary>
public sealed record OperatePackageProjection(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("organizationId")] Guid OrganizationId,
    [property: JsonPropertyName("layoutId")] Guid LayoutId,
    [property: JsonPropertyName("exportedAtUtc")] DateTimeOffset ExportedAtUtc,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("license")] OperatePackageLicenseProjection License,
    [property: JsonPropertyName("signedIdentity")] OperatePackageSignedIdentityProjection SignedIdentity,
    [property: JsonPropertyName("encryptedPayloadSha256")] string EncryptedPayloadSha256,
    [property: JsonPropertyName("supportedRoles")] IReadOnlyList<string> SupportedRoles,
    [property: JsonPropertyName("operatingWindow")] string OperatingWindow)
{
    /// <summary>
    /// As a const, this value is copied into any assembly that reads it, so a change reaches that
    /// assembly only after it is rebuilt.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public const string EngineValidationSource = "engine-validation";
    public const string OperatingWindowAdmitted = "admitted";
    public const string OperatingWindowAdmittedLapsed = "admitted_lapsed";
}

/// <summary>
/// Record equality compares all six values, so licenses differing in one flag are unequal.
/// </summary>
public sealed record OperatePackageLicenseProjection(
    [property: JsonPropertyName("issuedAtUtc")] DateTimeOffset IssuedAtUtc,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc,
    [property: JsonPropertyName("maxOfflineDays")] int MaxOfflineDays,
    [property: JsonPropertyName("isPaid")] bool IsPaid,
    [property: JsonPropertyName("desktopAccessClaimPresent")] bool DesktopAccessClaimPresent,
    [property: JsonPropertyName("desktopAccessAllowed")] bool DesktopAccessAllowed);
