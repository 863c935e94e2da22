namespace RenvaTor.Runtime.Contracts;

/// <summary>Dispatcher clearances: the node ids a clearance names, and the operator's words for its refusals.</summary>
public static class DispatcherClearanceProtocol
{
    /// <summary>A clearance endpoint is a non-empty GUID in its "D" form.</summary>
    public static bool ValidNode(string? value) =>
        value is { Length: 36 } && Guid.TryParseExact(value, "D", out var id) && id != Guid.Empty;

    /// <summary>The words for a clearance refusal code; null for any other code.</summary>
    public static string? Words(string? reason) => reason switch
    {
        "clearance_unavailable" => "Clearances are not available right now.",
        "clearance_capacity" => "Too many clearances are held. Release one first.",
        "clearance_endpoint_unknown" => "One end of the clearance is not a known block.",
        "clearance_same_endpoint" => "A clearance needs two different blocks.",
        "clearance_no_way" => "No way through the layout joins these two blocks.",
        "clearance_not_found" => "That clearance is no longer held.",
        "clearance_release_occupied_or_unknown" => "The clearance cannot be released while its blocks are occupied or unknown.",
        "clearance_train_required" => "Choose a train for this clearance.",
        _ => null,
    };
}

/// <summary>Block stop geometry: the operator's words for the layout refusals it raises.</summary>
public static class BlockStopGeometryProtocol
{
    /// <summary>The words for a block stop geometry refusal code; null for any other code.</summary>
    public static string? LayoutWords(string? reason) =>
        reason is not null && reason.StartsWith("block_stop_geometry_", StringComparison.Ordinal)
            ? "The layout's train stop places for a block do not fit its track. Check the block's stop markers."
            : null;
}
