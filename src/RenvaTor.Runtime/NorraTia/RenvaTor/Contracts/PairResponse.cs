/*
 * Holds the pairing endpoint's JSON reply and derives authority, compatibility and role-grant
 * answers from its fields, passing name and version rules to PairingContract. Deserialization uses
 * the empty constructor and init setters. Code that builds a reply uses the positional
 * constructor, which supplies protocol defaults and the server build. The three identity GUIDs go
 * through PairingResponseOptionalGuidJsonConverter, which fixes their accepted spellings and
 * written form. OperateAuthorityResponse and PairErrorResponse are smaller separate records with
 * their own JSON names.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;
namespace NorraTia.RenvaTor.Contracts;
/// <summary>
/// The pairing endpoint response. The optional capability declaration
/// is read through <see cref="ReadCapabilities"/>.
/// </summary>
public sealed record PairResponse
{
    /// <summary>
    /// The serializer uses this constructor, so JSON fields that are absent keep the property
    /// initializers (empty strings, zero protocol version, null optionals), not the positional
    /// defaults of 5 and 4..5.
    /// </summary>
    [JsonConstructor]
    public PairResponse()
    {
    }

    public PairResponse(
        string Token,
        DateTimeOffset ExpiresAt,
        string OriginatorId,
        string Origin,
        int ProtocolVersion = 5,
        string? Role = null,
        bool? RoleAttestable = null,
        string? RoleExpiresAt = null,
        int? MinimumProtocolVersion = 4,
        int? MaximumProtocolVersion = 5,
        string? ServerBuild = null,
        Guid? DeviceId = null,
        Guid? OpsSessionId = null,
        long? LeaseGeneration = null,
        Guid? TrainId = null)
    {
        this.Token = Token;
        this.ExpiresAt = ExpiresAt;
        this.OriginatorId = OriginatorId;
        this.Origin = Origin;
        this.ProtocolVersion = ProtocolVersion;
        this.MinimumProtocolVersion = MinimumProtocolVersion;
        this.MaximumProtocolVersion = MaximumProtocolVersion;
        // Only construction in code falls back to PairingContract.GetBuildIdentity(); a
        // deserialized reply without server_build keeps null.
        this.ServerBuild = ServerBuild ?? PairingContract.GetBuildIdentity();
        this.Role = Role;
        this.RoleAttestable = RoleAttestable;
        this.RoleExpiresAt = RoleExpiresAt;
        this.DeviceId = DeviceId;
        this.OpsSessionId = OpsSessionId;
        this.LeaseGeneration = LeaseGeneration;
        this.TrainId = TrainId;
    }

    [JsonPropertyName("token")]
    public string Token { get; init; } = string.Empty;

    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }

    [JsonPropertyName("originator_id")]
    public string OriginatorId { get; init; } = string.Empty;

    [JsonPropertyName("origin")]
    public string Origin { get; init; } = string.Empty;

    [JsonPropertyName("protocol_version")]
    public int ProtocolVersion { get; init; }

    [JsonPropertyName("minimum_protocol_version")]
    public int? MinimumProtocolVersion { get; init; }

    [JsonPropertyName("maximum_protocol_version")]
    public int? MaximumProtocolVersion { get; init; }

    [JsonPropertyName("server_build")]
    public string? ServerBuild { get; init; }

    [JsonPropertyName("role")]
    public string? Role { get; init; }

    [JsonPropertyName("role_attestable")]
    public bool? RoleAttestable { get; init; }

    [JsonPropertyName("role_expires_at")]
    public string? RoleExpiresAt { get; init; }

    /// <summary>
    /// Kept as a raw JsonElement so that parsing the capability declaration waits until
    /// ReadCapabilities is called.
    /// </summary>
    [JsonPropertyName("capabilities")]
    public JsonElement? Capabilities { get; init; }

    public PairedCapabilityDeclaration ReadCapabilities()
        => PairingContract.ReadCapabilities(Capabilities);

    /// <summary>
    /// Through the converter, an empty string reads as absent and only the 36-character hyphenated
    /// or 32-character compact forms are accepted; anything else throws during deserialization.
    /// </summary>
    [JsonPropertyName("device_id")]
    [JsonConverter(typeof(PairingResponseOptionalGuidJsonConverter))]
    public Guid? DeviceId { get; init; }

    [JsonPropertyName("session_id")]
    [JsonConverter(typeof(PairingResponseOptionalGuidJsonConverter))]
    public Guid? OpsSessionId { get; init; }

    [JsonPropertyName("lease_generation")]
    public long? LeaseGeneration { get; init; }

    [JsonPropertyName("train_id")]
    [JsonConverter(typeof(PairingResponseOptionalGuidJsonConverter))]
    public Guid? TrainId { get; init; }

    /// <summary>
    /// True only for a canonical-UUID crew grant whose role is bound to
    /// both the device and the Ops session it names.
    /// </summary>
    [JsonIgnore]
    public bool HasExactSessionAuthority => string.Equals(Origin, "GuestUser", StringComparison.Ordinal)
        && DeviceId is Guid device
        && device != Guid.Empty
        && Guid.TryParse(OriginatorId, out Guid originatorDevice)
        && originatorDevice == device
        && OpsSessionId is Guid opsSession
        && opsSession != Guid.Empty
        && LeaseGeneration is > 0
        && TrainId is Guid trainId
        && PairingContract.IsCanonicalCrewRoleName(Role)
        && (PairingContract.IsBoardSessionRole(Role)
            ? trainId == Guid.Empty
            : trainId != Guid.Empty);

    /// <summary>
    /// Exact non-Board subset.
    /// </summary>
    [JsonIgnore]
    public bool HasExactOperateAuthority => HasExactSessionAuthority
        && !PairingContract.IsBoardSessionRole(Role);

    /// <summary>
    /// Global protocol overlap only.
    /// </summary>
    [JsonIgnore]
    public bool IsCompatible => PairingContract.IsPeerCompatible(
        ProtocolVersion, MinimumProtocolVersion, MaximumProtocolVersion);

    /// <summary>
    /// When the exchange declares attestability, the role is granted only
    /// if it is attestable and matches. Responses without that field keep
    /// their legacy acceptance.
    /// </summary>
    public bool GrantsRole(string role)
    {
        // A blank or whitespace request is granted without looking at Role or RoleAttestable.
        if (string.IsNullOrWhiteSpace(role))
        {
            return true;
        }

        // Worked cases: with RoleAttestable true and Role "A", a request for "a" is granted. With
        // RoleAttestable false, every non-blank request is refused. With RoleAttestable absent and
        // Role null, any request is granted.
        return RoleAttestable is bool attestable
            ? attestable && MatchesGrantedRole(role)
            : Role is null || MatchesGrantedRole(role);
    }

    /// <summary>
    /// Parsed absolute audit fence of the pairing-response role, or null
    /// when none is present or it cannot be parsed.
    /// </summary>
    public DateTimeOffset? RoleGrantExpiresAt =>
        DateTimeOffset.TryParse(RoleExpiresAt, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out DateTimeOffset fence)
            ? fence
            : null;

    /// <summary>
    /// The comparison is ordinal and ignores case; a null Role never matches, because role is
    /// non-blank here.
    /// </summary>
    private bool MatchesGrantedRole(string role)
        => string.Equals(Role, role, StringComparison.OrdinalIgnoreCase);
}
/// <summary>
/// JsonRequired makes deserialization throw when accepted or reason is missing, rather than
/// defaulting to false or null.
/// </summary>
public sealed record OperateAuthorityResponse(
    [property: JsonRequired]
    [property: JsonPropertyName("accepted")]
        bool Accepted,
    [property: JsonRequired]
    [property: JsonPropertyName("reason")]
        string Reason);

public sealed record PairErrorResponse(
    [property: JsonPropertyName("reason")] PairingErrorReason Reason,
    [property: JsonPropertyName("detail")] string? Detail = null);

/// <summary>
/// Reads an optional GUID in its standard or compact spelling; null and
/// the empty string read as absent. Writes the lowercase standard form,
/// or null when absent.
/// </summary>
public sealed class PairingResponseOptionalGuidJsonConverter : JsonConverter<Guid?>
{
    /// <summary>
    /// Set so that Read also receives JSON null tokens and Write also receives null values, keeping
    /// both cases inside this converter.
    /// </summary>
    public override bool HandleNull => true;

    public override Guid? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        // Numbers, booleans, objects and arrays are rejected here, before any GUID parsing.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException(
                "Pairing response identity must be a GUID string, an empty string, or null.");
        }

        string? value = reader.GetString();
        // An empty string counts as absent, just like JSON null.
        if (value == string.Empty)
        {
            return null;
        }

        // The length chooses the format: 36 characters must be hyphenated "D" and 32 must be
        // bare-digit "N". Braced or parenthesized GUIDs fail both checks and fall through to the
        // throw.
        if (value is not null
            && ((value.Length == 36 && Guid.TryParseExact(value, "D", out Guid standard))
                || (value.Length == 32 && Guid.TryParseExact(value, "N", out standard))))
        {
            return standard;
        }

        throw new JsonException("Pairing response identity is not a canonical or legacy GUID.");
    }

    public override void Write(
        Utf8JsonWriter writer,
        Guid? value,
        JsonSerializerOptions options)
    {
        // An absent identity is written as an explicit JSON null rather than left out.
        if (value is not Guid canonical)
        {
            writer.WriteNullValue();
            return;
        }

        // A value read in compact form is always written back in the 36-character hyphenated form,
        // in lowercase.
        writer.WriteStringValue(
            canonical.ToString("D", CultureInfo.InvariantCulture).ToLowerInvariant());
    }
}
