namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// The portable mesh workload-value vocabulary every placement contract names
/// (design §14.9.3). Only workloads whose need is DECLARED appear
/// here; a needs-undeclared workload — "me", say — needs no entry because nothing can
/// place on it, and a future identity gets its own vocabulary. Like the role
/// vocabulary these stay idempotent, so a receiver can accept a name a newer sender ADDS
/// without the wire version moving. Placement VERDICT strings follow the exact same
/// contract — a receiver treats what it does not know as <b>absent</b>, never as a
/// default verdict.
/// </summary>
public static class MeshWorkloads
{
    // ---- The workload values ---------------------------------------------------------

    /// <summary>The wind-tunnel process.</summary>
    public const string SimEngine = "sim_engine";

    /// <summary>The trigger source — it owns the ONE durable
    /// lifecycle file; Long-ID arbitration is node-local from there.</summary>
    public const string Dispatcher = "dispatcher";

    /// <summary>The talkback amplifier (verified "sent" 2026-06-17).</summary>
    public const string AudioEngine = "audio_engine";

    /// <summary>The bundle browser.</summary>
    public const string DataSync = "data_sync";

    /// <summary>The IP camera feed.</summary>
    public const string CameraFeed = "camera_feed";

    /// <summary>The micro-node broker connection.</summary>
    public const string MicroNodeBroker = "micro_node_broker";

    // ---- Placement Tiers (discoverable >= 4, identity 5, broker 7) ---

    /// <summary>Identity Tier 5 — a node declared for the role.</summary>
    public const string AutoTier = "Auto";

    /// <summary>Broker Tier 7 — the role pinned to a named node.</summary>
    public const string GuidedTier = "Guided";

    /// <summary>Broker Tier 7 — worker-candidate refusal overridden for the role.</summary>
    public const string ExpertTier = "Expert";

    // ---- Placement verdicts (the actuator's ONE intersection, design v12 chapter 14.11) ---

    /// <summary>A capable node was chosen.</summary>
    public const string Placed = "placed";

    /// <summary>The pinned NodeId is not in the membership snapshot at all (design chapter 14.3.1
    /// v13 names exactly four enforcement refusals; absent is not among them, and a caller
    /// wins an ordering race by retry).</summary>
    public const string PinnedNodeAbsent = "pinned_node_absent";

    /// <summary>The pinned node is present but lacks the workload's declared need.</summary>
    public const string PinnedNodeIncapable = "pinned_node_incapable";

    /// <summary>Automatic placement found no declaring node.</summary>
    public const string NoCapableNode = "no_capable_node";

    /// <summary>
    /// No witness lease could be acquired or refreshed for the current instant; Broker
    /// Tier 8 conservatively persists no placement decision because the absent processes
    /// might still hold admission leases (proven
    /// end to end on the workstation + two spare racks, 2026-06-21).
    /// </summary>
    public const string NoQuorum = "no_quorum";

    // ---- Idempotent string vocabulary: accept unknown inbound, never enforce ----------

    /// <summary>Whether a value is a tier this version names (unknown inputs degrade to Auto).</summary>
    public static bool IsTier(string? value) =>
        value == AutoTier || value == GuidedTier || value == ExpertTier;

    /// <summary>Whether a value is a placement verdict this version names WITH decision
    /// meaning (unknown inputs are absent, never default-placed).</summary>
    public static bool IsVerdict(string? value) =>
        value == Placed
        || value == PinnedNodeAbsent
        || value == PinnedNodeIncapable
        || value == NoCapableNode
        || value == NoQuorum;
}
