using System;
using System.Linq;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Whether a train can drive.
/// </summary>
internal static class TrainDrivability
{
    /// <summary>
    /// A connected powering unit.
    /// </summary>
    internal static bool Powers(RuntimeRollingStock? item,
        bool withoutConnection)
        => item is not null && item.IsLocomotive && !withoutConnection;

    /// <summary>
    /// Null when the train may drive; otherwise the refusal reason.
    /// </summary>
    internal static string? Refusal(int poweringUnits)
        => poweringUnits <= 0 ? "train_no_engine" : null;

    /// <summary>
    /// The definition form of the same verdict: counts the connected
    /// powering rows.
    /// </summary>
    internal static string? Refusal(SoftwareConsistDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // A default array counts as no units. Null rows and rows without a connection add nothing,
        // so a train of unconnected engines is refused.
        return Refusal(definition.PowerUnits.IsDefault
            ? 0
            : definition.PowerUnits.Count(
                unit => unit is not null && !unit.WithoutConnection));
    }
}
