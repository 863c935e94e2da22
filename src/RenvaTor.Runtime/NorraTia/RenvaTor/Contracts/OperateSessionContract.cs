namespace NorraTia.RenvaTor.Contracts;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Operate v3 runtime contract constants.
/// </summary>
public static class OperateSessionContract
{
    /// <summary>
    /// Every lease call (activate, reclaim, renew, deactivate) uses POST; only the status read uses
    /// GET.
    /// </summary>
    public const string Method = "POST";
    public const string ActivatePath = "/api/v1/operate/session-context/activate";
    public const string ReclaimPath = "/api/v1/operate/session-context/reclaim";
    public const string RenewPath = "/api/v1/operate/session-context/renew";
    public const string DeactivatePath = "/api/v1/operate/session-context/deactivate";

    // Read-only v3 session-context projection.
    public const string StatusPath = "/api/v1/operate/session-context";
    public const string StatusMethod = "GET";

    /// <summary>
    /// HTTP contract version, which is operate schemaVersion v3.
    /// </summary>
    public const int ContractVersion = 3;

    /// <summary>60s lease (per contract invariant), NOT package lifetime.</summary>
    public const int LeaseSeconds = 60;

    /// <summary>20s renew cadence (within the 15-30s band).</summary>
    public const int RenewSeconds = 20;

    // snake_case property names, null members omitted and enums written as
    // strings. Built once here and made read-only so the same instance can
    // be shared.
    private static JsonSerializerOptions BuildJsonSerializerOptions()
    {
        // The naming policy applies only to members without JsonPropertyName; explicit names such
        // as "organizationId" stay camelCase.
        var options = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() }
        };
        // populateMissingResolver supplies the default type resolver; after this call any change
        // to the options throws InvalidOperationException.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    public static readonly JsonSerializerOptions JsonSerializerOptions =
        BuildJsonSerializerOptions();
}
