/*
 * Turns a raw byte payload into a checked workspace snapshot in three steps. First it walks the
 * JSON tree and demands exact member sets and enum spellings. Next it deserializes the payload
 * with the shared options. Last, Validate ties phase, reason, revisions and observed state
 * together. Rejections surface as a JsonException whose message is a short reason code, and
 * Validate can also be called on its own for snapshots built in code.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public static partial class WorkspaceProtocol
{
    public const int Version = 2;
    public const string SnapshotPath = "/api/v1/runtime/workspace";
    public const string ChangesPath = SnapshotPath + "/changes";
    /// <summary>
    /// Checked against the raw payload length before parsing, so at most 16384 bytes are read.
    /// </summary>
    public const int MaximumPayloadBytes = 16 * 1024;
    public const int MaximumDepth = 8;

    /// <summary>
    /// RequireMembers uses this list to reject any missing, extra or repeated top-level name.
    /// </summary>
    private static readonly string[] SnapshotMembers =
    [
        "version", "instance_id", "revision", "authentication_revision", "phase", "state", "reason",
    ];
    private static readonly string[] StateMembers =
    [
        "authentication", "user_id", "scope_observed", "organization_id", "layout_id", "mount_id",
        "evidence_kind", "actor_display_label", "operator_generation", "entry_mode",
        "evidence_organization_id", "mounted_available", "recovery_state",
    ];

    /// <summary>
    /// Built once and frozen, so every caller shares the same settings.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = CreateJson();

    public static WorkspaceSnapshot Deserialize(ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty || payload.Length > MaximumPayloadBytes)
        {
            throw Invalid("workspace_payload_invalid");
        }
        // JsonDocument.Parse takes memory rather than a span, so the bytes are copied first.
        var bytes = payload.ToArray();
        WorkspaceSnapshot? snapshot;
        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = MaximumDepth });
            var root = document.RootElement;
            RequireMembers(root, SnapshotMembers);
            var state = root.GetProperty("state");
            RequireMembers(state, StateMembers);
            // Spellings are checked on the raw text, so only these exact lowercase strings reach
            // the enum converter.
            RequireEnum(root.GetProperty("phase"), "unobserved", "ready", "changing", "unavailable", "stopping");
            RequireEnum(state.GetProperty("authentication"), "unobserved", "signed_out", "signed_in");
            snapshot = JsonSerializer.Deserialize<WorkspaceSnapshot>(root, Json);
            snapshot = snapshot ?? throw Invalid("workspace_json_invalid");
        }
        catch (Exception @error) when (@error is JsonException or InvalidOperationException or FormatException)
        {
            // Codes thrown inside the try block, including those from RequireMembers, are caught
            // here and all collapse into this one code.
            throw Invalid("workspace_json_invalid");
        }
        // Called outside the try so its specific reason codes reach the caller unchanged.
        Validate(snapshot);
        return snapshot;
    }

    public static void Validate(WorkspaceSnapshot snapshot)
    {
        if (snapshot is null) throw Invalid("workspace_snapshot_required");
        if (snapshot.Version != Version) throw Invalid("workspace_version_invalid");
        if (snapshot.InstanceId == Guid.Empty) throw Invalid("workspace_instance_invalid");
        // AuthenticationRevision must lie between 0 and Revision; for example, revision 5 with
        // authentication revision 7 is rejected.
        if (snapshot.Revision < 0 || snapshot.AuthenticationRevision < 0 ||
            snapshot.AuthenticationRevision > snapshot.Revision)
        {
            throw Invalid("workspace_revision_invalid");
        }
        // Catches phase values cast from integers that name no member.
        if (!Enum.IsDefined(snapshot.Phase)) throw Invalid("workspace_phase_invalid");
        Validate(snapshot.State);
        // Each phase allows exactly one reason, and Ready allows only null.
        var reason = snapshot.Phase switch
        {
            WorkspacePhase.Unobserved => "workspace_unobserved",
            WorkspacePhase.Ready => null,
            WorkspacePhase.Changing => "workspace_changing",
            WorkspacePhase.Unavailable => "workspace_change_failed",
            WorkspacePhase.Stopping => "runtime_stopping",
            _ => throw Invalid("workspace_phase_invalid"),
        };
        // The comparison is ordinal, so a reason differing only in case fails.
        if (!string.Equals(snapshot.Reason, reason, StringComparison.Ordinal))
        {
            throw Invalid("workspace_reason_invalid");
        }
        // The state counts as unknown when authentication is unobserved or the scope was not
        // observed. Ready must not be unknown and Unobserved must be. The other phases accept
        // either.
        var unknown = snapshot.State.Authentication == WorkspaceAuthenticationState.Unobserved ||
            !snapshot.State.ScopeObserved;
        if (snapshot.Phase == WorkspacePhase.Ready && unknown)
        {
            throw Invalid("workspace_ready_unobserved");
        }
        if (snapshot.Phase == WorkspacePhase.Unobserved && !unknown)
        {
            throw Invalid("workspace_unobserved_without_unknown");
        }
    }

    private static JsonSerializerOptions CreateJson()
    {
        var value = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            MaxDepth = MaximumDepth,
            Converters =
            {
                new JsonStringEnumConverter<WorkspaceAuthenticationState>(
                    JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false),
                new JsonStringEnumConverter<WorkspacePhase>(
                    JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false),
            },
        };
        // Adds the default reflection resolver before freezing, since a read-only options instance
        // needs one.
        value.MakeReadOnly(populateMissingResolver: true);
        return value;
    }

    private static void RequireMembers(JsonElement value, IReadOnlyList<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("workspace_json_invalid");
        }
        var actual = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // Add returns false on a repeated name, and Contains rejects names outside the list.
            if (!actual.Add(property.Name) || !expected.Contains(property.Name, StringComparer.Ordinal))
            {
                throw Invalid("workspace_json_invalid");
            }
        }
        // Once repeats and extras are ruled out, an equal count means every expected name
        // appeared.
        if (actual.Count != expected.Count) throw Invalid("workspace_json_invalid");
    }

    private static void RequireEnum(JsonElement value, params string[] allowed)
    {
        // Short-circuiting means GetString is only called on string elements.
        if (value.ValueKind != JsonValueKind.String ||
            !allowed.Contains(value.GetString(), StringComparer.Ordinal))
        {
            throw Invalid("workspace_json_invalid");
        }
    }

    /// <summary>
    /// Builds the exception without throwing it, so each call site decides to throw.
    /// </summary>
    private static JsonException Invalid(string reason) => new(reason);
}

/// <summary>
/// Identifies one snapshot by its instance and both revision counters.
/// </summary>
public sealed record WorkspaceReceipt(Guid InstanceId, long Revision, long AuthenticationRevision);

public sealed record WorkspaceSnapshot(
    int Version,
    Guid InstanceId,
    long Revision,
    long AuthenticationRevision,
    WorkspacePhase Phase,
    WorkspaceCommittedState State,
    string? Reason)
{
    /// <summary>
    /// Keeps the derived receipt out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public WorkspaceReceipt Receipt => new(InstanceId, Revision, AuthenticationRevision);
}
