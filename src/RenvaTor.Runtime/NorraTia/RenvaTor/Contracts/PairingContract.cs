using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// Schema-as-code for the unified pairing handshake used by every RenvaTor client.
/// </summary>
public static class PairingContract
{
    /// <summary>Contract version.</summary>
    public const int ContractVersion = 5;

    /// <summary>
    /// Earliest handshake generation this client can negotiate without silent loss.
    /// </summary>
    public const int MinimumCompatibleProtocolVersion = 4;

    /// <summary>Pairing handshake generation emitted by this client.</summary>
    public const int MaximumCompatibleProtocolVersion = 5;

    /// <summary>Logical contract name.</summary>
    public const string ContractName = "renvator.station.pairing";

    /// <summary>Tenant command bus capability token.</summary>
    public const string CapabilityCloudOps = "cloud-ops";

    /// <summary>
    /// Tenant hardware-role assignment capability token.
    /// </summary>
    public const string CapabilityHardwareRoles = "hardware-roles";

    /// <summary>Wire origin produced by the per-crew browser guest-consist door card.</summary>
    public const string GuestUserOrigin = "GuestUser";

    /// <summary>Wire origin produced by the first-party Fleet Web UI pairing grant.</summary>
    public const string WebUserOrigin = "WebUser";

    /// <summary>Wire origin produced by the crew-free scheduled-automation pairing grant.</summary>
    public const string AutomationOrigin = "Automation";

    /// <summary>mDNS service type for normal sidecar pairing discovery.</summary>
    public const string ServiceType = "_rsp-web._tcp.local.";

    /// <summary>mDNS service type without the trailing dot (used by some browsers/APIs).</summary>
    public const string ServiceTypeNoTrailingDot = "_rsp-web._tcp.local";

    /// <summary>Platform-independent service label without the transport suffix.</summary>
    public const string ServiceLabel = "_rsp-web._tcp";

    /// <summary>Pre-rebrand mDNS service type kept for one release cycle.</summary>
    public const string LegacyServiceType = "_norratia._tcp.local.";

    /// <summary>Pre-rebrand mDNS service type without the trailing dot.</summary>
    public const string LegacyServiceTypeNoTrailingDot = "_norratia._tcp.local";

    /// <summary>Pre-rebrand service label without the transport suffix.</summary>
    public const string LegacyServiceLabel = "_norratia._tcp";

    /// <summary>Every service type a paired client browses during the transition window.</summary>
    public static IReadOnlyList<string> BrowseServiceTypes { get; } =
        Array.AsReadOnly(new[] { ServiceType, LegacyServiceType });

    /// <summary>Every dot-less service type a paired client browses.</summary>
    public static IReadOnlyList<string> BrowseServiceTypesNoTrailingDot { get; } =
        Array.AsReadOnly(new[] { ServiceTypeNoTrailingDot, LegacyServiceTypeNoTrailingDot });

    /// <summary>Every platform-independent service label a paired client browses.</summary>
    public static IReadOnlyList<string> BrowseServiceLabels { get; } =
        Array.AsReadOnly(new[] { ServiceLabel, LegacyServiceLabel });

    /// <summary>Default service port.</summary>
    public const int DefaultServicePort = 5080;

    /// <summary>TXT record key: contract version.</summary>
    public const string TxtKeyVersion = "version";

    /// <summary>TXT record key: contract name.</summary>
    public const string TxtKeyProtocol = "protocol";

    /// <summary>TXT record key: TLS certificate fingerprint.</summary>
    public const string TxtKeyCertSha256 = "cert_sha256";

    /// <summary>TXT record key: workspace.</summary>
    public const string TxtKeyWorkspace = "workspace";

    /// <summary>TXT record key: capabilities.</summary>
    public const string TxtKeyCapabilities = "capabilities";

    /// <summary>TXT record key: API base path.</summary>
    public const string TxtKeyApiPath = "api";

    /// <summary>TXT record key: pairing-required flag.</summary>
    public const string TxtKeyPairingRequired = "pair";

    /// <summary>mDNS TXT key: minimum pairing-handshake generation.</summary>
    public const string TxtKeyMinimumProtocolVersion = "min_version";

    /// <summary>mDNS TXT key: maximum pairing-handshake generation.</summary>
    public const string TxtKeyMaximumProtocolVersion = "max_version";

    /// <summary>mDNS TXT key: advertiser build identity, if published.</summary>
    public const string TxtKeyBuild = "build";

    /// <summary>Default API path.</summary>
    public const string DefaultApiPath = "/api/v1";

    /// <summary>Default URL scheme.</summary>
    public const string DefaultProtocol = "http";

    /// <summary>Pair endpoint method.</summary>
    public const string PairMethod = "POST";

    /// <summary>Pair endpoint path.</summary>
    public const string PairPath = "/api/v1/auth/pair";

    /// <summary>First-party automation pairing endpoint path.</summary>
    public const string AutomationPairPath = "/api/v1/auth/pair/automation";

    /// <summary>Pair refresh endpoint path.</summary>
    public const string RefreshPath = "/api/v1/auth/refresh";

    /// <summary>Exact Fleet Web board-authority endpoint, including its API base path.</summary>
    public const string OperateAuthorityPath = "/api/v1/auth/operate-authority";

    /// <summary>HTTP method shared by board grant and board proof fetches.</summary>
    public const string OperateAuthorityMethod = "GET";

    /// <summary>Origin-history endpoint path.</summary>
    public const string OriginsPath = "/api/v1/origins";

    /// <summary>Authorization header name.</summary>
    public const string TokenHeaderName = "Authorization";

    /// <summary>Bearer scheme.</summary>
    public const string TokenScheme = "Bearer";

    /// <summary>Six-digit pairing PIN length.</summary>
    public const int PinDigitCount = 6;

    /// <summary>Closed set of canonical crew role display names.</summary>
    private static readonly HashSet<string> CanonicalCrewRoleNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Engineer", "Conductor", "Brakeman", "Fireman",
            "Dispatcher", "Yardmaster", "TowerOperator", "CrewCaller"
        };

    /// <summary>True when the supplied value is one of the canonical crew role display names.</summary>
    public static bool IsCanonicalCrewRoleName(string? roleName) =>
        roleName is not null && CanonicalCrewRoleNames.Contains(roleName);

    /// <summary>True when the supplied role names the board-visible session actor.</summary>
    public static bool IsBoardSessionRole(string? roleName) =>
        string.Equals(roleName, "CrewCaller", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when both ranges share at least one supported protocol generation and
    /// neither range contains an impossible minimum greater than its maximum.
    /// </summary>
    public static bool RangesOverlap(
        int localMinimum, int localMaximum, int peerMinimum, int peerMaximum) =>
        localMinimum > 0 && peerMinimum > 0 &&
        localMinimum <= localMaximum && peerMinimum <= peerMaximum &&
        localMinimum <= peerMaximum && peerMinimum <= localMaximum;

    /// <summary>
    /// A peer may advertise only its current generation or its current generation plus a range.
    /// Its current generation must sit inside its supported range and overlap this client's exact range.
    /// </summary>
    public static bool IsPeerCompatible(
        int peerCurrent,
        int? peerMinimum = null,
        int? peerMaximum = null)
    {
        // A zero or negative current generation is rejected before any defaulting, so a missing or
        // zeroed version field never counts as compatible.
        if (peerCurrent <= 0) return false;
        // An absent bound falls back to the current generation. A peer advertising only 5 is
        // treated as range 5-5, which overlaps this client's 4-5. A peer advertising only 3
        // becomes 3-3 and fails.
        var min = peerMinimum ?? peerCurrent;
        var max = peerMaximum ?? peerCurrent;
        // The peer's current generation must lie inside its own declared range. A peer claiming
        // current 6 with range 4-5 is rejected even though 4-5 overlaps. RangesOverlap also
        // rejects a minimum above its maximum and any non-positive minimum.
        return peerCurrent >= min &&
               peerCurrent <= max &&
               RangesOverlap(MinimumCompatibleProtocolVersion, MaximumCompatibleProtocolVersion,
                   min, max);
    }

    /// <summary>
    /// Informational client build identity for diagnostics. Never branch on this; compatibility
    /// is always expressed as a numeric protocol range.
    /// </summary>
    public static string GetBuildIdentity()
    {
        // This reads the assembly that defines PairingContract, not the calling application's
        // assembly.
        var assembly = typeof(PairingContract).Assembly;
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // The informational version is preferred, then the numeric assembly version, then
        // "unknown", so the result is never null.
        if (!string.IsNullOrWhiteSpace(informational)) return informational;
        return assembly.GetName().Version?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Reads the pair/refresh response capability shape. An absent property or explicit
    /// JSON null is undeclared; an empty array is a declaration; non-array or non-string items fail.
    /// </summary>
    public static PairedCapabilityDeclaration ReadCapabilities(JsonElement? declared)
    {
        // A missing property (null element) and an explicit JSON null or Undefined both map to
        // Undeclared. That keeps them distinct from Unreadable, so silence from the sidecar is not
        // treated as a malformed response.
        if (declared is not { } element ||
            element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return PairedCapabilityDeclaration.Undeclared;
        }

        // Any other shape, such as the bare string "cloud-ops" or an object, is Unreadable rather
        // than coerced into a list.
        if (element.ValueKind != JsonValueKind.Array)
            return PairedCapabilityDeclaration.Unreadable;

        // Tokens are collected before anything is returned, so one bad entry discards the whole
        // declaration and no partial declaration ever escapes.
        var tokens = new List<string>();
        foreach (var entry in element.EnumerateArray())
        {
            // For example, ["cloud-ops", 1] yields Unreadable, not a declaration containing only
            // "cloud-ops".
            if (entry.ValueKind != JsonValueKind.String)
                return PairedCapabilityDeclaration.Unreadable;
            // GetString returns null only for a JSON null, which the check above excludes, so the
            // empty-string fallback only satisfies nullability.
            tokens.Add(entry.GetString() ?? string.Empty);
        }

        // An empty array also reaches here and yields Declared with no tokens. Supports is then
        // false for every token, but the state records that the sidecar did answer.
        return PairedCapabilityDeclaration.Declared(tokens);
    }

    /// <summary>
    /// Diagnostic text comparing this client's protocol range with a peer's declared range.
    /// </summary>
    public static string DescribeIncompatibility(
        int peerCurrent,
        int? peerMinimum,
        int? peerMaximum,
        string? peerBuild)
    {
        // These use the same defaulting as IsPeerCompatible, so the message shows the range that
        // check judged. For current 3 with no bounds, the text reads "client build X supports
        // protocol 4-5; sidecar build undeclared declared current 3, range 3-3."
        var min = peerMinimum ?? peerCurrent;
        var max = peerMaximum ?? peerCurrent;
        var build = string.IsNullOrWhiteSpace(peerBuild) ? "undeclared" : peerBuild;
        return $"client build {GetBuildIdentity()} supports protocol " +
               $"{MinimumCompatibleProtocolVersion}-{MaximumCompatibleProtocolVersion}; " +
               $"sidecar build {build} declared current {peerCurrent}, range {min}-{max}.";
    }

    private static JsonSerializerOptions BuildJsonSerializerOptions()
    {
        // Explicit JsonPropertyName attributes on the records take precedence over the snake-case
        // policy, so wire names are fixed even if a property is renamed. WhenWritingNull drops
        // unset optional fields such as cert and role instead of writing null.
        var options = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() }
        };
        // Freezing the shared static instance makes later changes to it throw
        // InvalidOperationException, so no caller can alter the wire format for every other user.
        // Passing true fills in the default type resolver first.
        options.MakeReadOnly(true);
        return options;
    }

    /// <summary>Stable JSON options used by every implementation.</summary>
    public static readonly JsonSerializerOptions JsonSerializerOptions =
        BuildJsonSerializerOptions();

    /// <summary>
    /// Typed reason vocabulary for role-grant refusals.
    /// </summary>
    public static class RoleGrantRefusalReasons
    {
        /// <summary>The role expired before activation.</summary>
        public const string RoleExpired = "role_expired";
        /// <summary>The role was revoked before activation.</summary>
        public const string RoleRevoked = "role_revoked";
        /// <summary>No authenticated pairing was available.</summary>
        public const string RoleNotAuthenticated = "role_not_authenticated";
        /// <summary>Every known role-grant refusal reason.</summary>
        public static readonly string[] All =
        {
            RoleExpired, RoleRevoked, RoleNotAuthenticated
        };

        /// <summary>True when one supplied reason is in the role-grant refusal vocabulary.</summary>
        public static bool Contains(string? reason) =>
            reason is not null &&
            Array.Exists(All, r => string.Equals(r, reason, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Encodes the QR code body as a single-line JSON string.
    /// Cert is the optional sidecar TLS certificate fingerprint.
    /// </summary>
    public static string BuildPairingQr(
        string host,
        int port,
        string pairingCode,
        string? certSha256 = null,
        string? role = null,
        string? consist = null,
        Guid? redemptionId = null)
    {
        // All validation happens before the payload is built, so an invalid argument throws and no
        // partial QR text is ever produced.
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(pairingCode);
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), port, "port must be 1..65535");
        // An empty Guid is rejected only when one is supplied. Null means the redemption_id field
        // is left out of the JSON entirely.
        if (redemptionId is Guid id && id == Guid.Empty)
            throw new ArgumentException("redemptionId must be non-empty when supplied", nameof(redemptionId));
        // Blank optional strings are normalised to null so that WhenWritingNull omits them rather
        // than emitting "". The protocol fields are always this client's constants, current 5 with
        // range 4-5, so a scanner can run the same range check on the QR.
        var payload = new PairingQrPayload(
            Host: host,
            Port: port,
            Code: pairingCode,
            Cert: string.IsNullOrWhiteSpace(certSha256) ? null : certSha256,
            Role: string.IsNullOrWhiteSpace(role) ? null : role,
            Consist: string.IsNullOrWhiteSpace(consist) ? null : consist,
            RedemptionId: redemptionId,
            ProtocolVersion: ContractVersion,
            MinimumProtocolVersion: MinimumCompatibleProtocolVersion,
            MaximumProtocolVersion: MaximumCompatibleProtocolVersion);
        // WriteIndented is false in the shared options, which is what keeps the encoded body on a
        // single line.
        return JsonSerializer.Serialize(payload, JsonSerializerOptions);
    }

}

/// <summary>
/// QR code body for the pairing handshake.
/// </summary>
public sealed record PairingQrPayload(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("cert")] string? Cert = null,
    [property: JsonPropertyName("role")] string? Role = null,
    [property: JsonPropertyName("consist")] string? Consist = null,
    [property: JsonPropertyName("redemption_id")] Guid? RedemptionId = null,
    [property: JsonPropertyName("protocol_version")] int ProtocolVersion =
        PairingContract.ContractVersion,
    [property: JsonPropertyName("minimum_protocol_version")] int? MinimumProtocolVersion =
        PairingContract.MinimumCompatibleProtocolVersion,
    [property: JsonPropertyName("maximum_protocol_version")] int? MaximumProtocolVersion =
        PairingContract.MaximumCompatibleProtocolVersion);

/// <summary>
/// Body of a pair request.
/// </summary>
public sealed record PairRequest(
    [property: JsonPropertyName("originator_display")] string OriginatorDisplay,
    [property: JsonPropertyName("pairing_code")] string? PairingCode = null,
    [property: JsonPropertyName("protocol_version")] int ProtocolVersion =
        PairingContract.ContractVersion,
    [property: JsonPropertyName("minimum_protocol_version")] int MinimumProtocolVersion =
        PairingContract.MinimumCompatibleProtocolVersion,
    [property: JsonPropertyName("maximum_protocol_version")] int MaximumProtocolVersion =
        PairingContract.MaximumCompatibleProtocolVersion,
    [property: JsonPropertyName("client_build")] string? ClientBuild = null,
    [property: JsonPropertyName("role")] string? Role = null,
    [property: JsonPropertyName("redemption_id")] Guid? RedemptionId = null);
