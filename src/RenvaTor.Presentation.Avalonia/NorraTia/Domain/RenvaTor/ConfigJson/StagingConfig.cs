using System.Collections.Generic;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// Staging rule for a block: the listed staging tracks and the policy
/// used to pick among them.
///
/// JSON shape per block:
/// <code>
/// "staging": {
///     "tracks": ["SA-1", "SA-2", "SA-3", "SA-4"],
///     "mode": "FIFO"
/// }
/// </code>
/// </summary>
public class StagingConfig
{
    /// <summary>
    /// Optional. Null means the rule names no entry block.
    /// </summary>
    public string? EntryBlockName { get; set; }

    /// <summary>
    /// Optional. Null means the rule names no exit block.
    /// </summary>
    public string? ExitBlockName { get; set; }

    /// <summary>Names of the elements taken as staging tracks.</summary>
    public List<string> TrackNames { get; set; } = new();

    /// <summary>
    /// How a track is picked among the staging tracks, e.g. <c>"FIFO"</c>. JSON key <c>mode</c>.
    /// </summary>
    public string Mode { get; set; } = "FIFO";
}
