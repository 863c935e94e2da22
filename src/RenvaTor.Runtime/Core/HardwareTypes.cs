namespace RenvaTor.Runtime.Core;

/// <summary>A configured connection, selected by the most specific matching policy.</summary>
/// <param name="Id">Stable connection identifier.</param>
/// <param name="Configuration">Credential-free connection fields from SQLite.</param>
/// <param name="Endpoint">Observed host listener, device port, or live network session.</param>
internal sealed record HardwarePlannedConnection(Guid Id, HardwareConnectionConfiguration Configuration, HardwareTransportEndpoint Endpoint)
{
    /// <summary>
    /// Replaces the generated record printout so that configuration and endpoint values stay out of
    /// logs.
    /// </summary>
    public override string ToString() => "HardwarePlannedConnection(redacted)";
}

/// <summary>Reconfigurable supervisor state for one configured connection.</summary>
internal sealed record HardwareRegisteredConnection(
    Guid ConnectionId,
    HardwareConnectionConfiguration Configuration,
    string State,
    string Reason,
    LocoNetConnectionSnapshot Runtime)
{
    internal WiThrottleListenerSnapshot Listener { get; init; }
    internal HardwareDriverOperation Operations { get; init; }

    internal bool RanThisTenure => Runtime is not null || Listener is not null || State is "Opening" or "Created" or "Connecting" or "Connected";

    public override string ToString() => "HardwareRegisteredConnection(redacted)";
}

/// <summary>Immutable view of one managed parent-child tree and its live snapshots.</summary>
internal sealed record HardwareRegistryEntrySnapshot(
    HardwareLiveConnection Entry,
    HardwarePlannedConnection Plan,
    IHardwareDriverRuntime Driver,
    string State,
    string Reason,
    LocoNetConnectionSnapshot LastRuntime,
    WiThrottleListenerRuntime? Listener = null,
    WiThrottleListenerSnapshot? LastListener = null);

/// <summary>Stable result for applying a saved connection runtime option.</summary>
internal sealed record HardwareRegistryResult(
    bool Accepted,
    string Reason,
    IReadOnlyList<HardwareConnectionIssue> Issues,
    IReadOnlyList<HardwareRegisteredConnection> Connections);

/// <summary>Upper bounds for fittable desktop hardware rows.</summary>
internal static class HardwareSlotNumbers
{
    internal const int Minimum = 1;
    internal const int Maximum = 20;

    /// <summary>Return true for a management row that has no hardware yet.</summary>
    internal static bool IsOpen(HardwareConnectionConfiguration row) =>
        string.IsNullOrWhiteSpace(row.DriverType);

    /// <summary>Preserve stable numbered slots while giving unnumbered hardware the next available one.</summary>
    internal static HardwareConnectionConfiguration[] Assign(IReadOnlyList<HardwareConnectionConfiguration> rows)
    {
        // Open rows sort last so they only receive slots left over after hardware rows. The final
        // tie-break on input index keeps the order the same for equal rows.
        var ordered = rows
            .Select((row, index) => (Row: row, Index: index, Open: IsOpen(row)))
            .OrderBy(entry => entry.Open ? 1 : 0)
            .ThenByDescending(entry => !entry.Open && entry.Row.IsPrimary)
            .ThenBy(entry => entry.Open ? 0 : entry.Row.SortOrder)
            .ThenBy(entry => entry.Open ? "" : entry.Row.DisplayName ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Index)
            .ToArray();
        var reserved = new HashSet<int>();
        var assigned = new int?[rows.Count];
        foreach (var entry in ordered)
        {
            // A saved number is kept only if it lies in 1 to 20. For duplicate numbers, the first
            // row in sort order wins, so a primary row outranks the rest. The losing rows are
            // renumbered below.
            if (!entry.Open && entry.Row.SlotNumber is { } number && number is >= Minimum and <= Maximum && reserved.Add(number))
                assigned[entry.Index] = number;
        }
        var next = Minimum;
        foreach (var entry in ordered)
        {
            if (assigned[entry.Index] is not null) continue;
            while (next <= Maximum && reserved.Contains(next)) next++;
            // Once all 20 slots are taken, the remaining rows end with a null SlotNumber.
            if (next > Maximum) break;
            assigned[entry.Index] = next;
            reserved.Add(next);
        }
        // Output keeps input order. Rows whose number is unchanged are returned as they were.
        return rows.Select((row, index) => row.SlotNumber == assigned[index] ? row : row with { SlotNumber = assigned[index] }).ToArray();
    }
}
