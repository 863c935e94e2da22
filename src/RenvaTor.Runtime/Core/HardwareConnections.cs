/*
 * Turns a layout's hardware configuration snapshot into a plan of live connections plus per-row
 * issues. HardwareConnectionPlan.Build fails the whole snapshot when its scope is wrong. Otherwise
 * it parses each enabled row into a HardwarePlannedConnection with a transport endpoint, and a bad
 * row becomes an issue instead of an error. It then drops every row that shares an identity or a
 * physical transport with another row and returns the remaining rows sorted by identity.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record HardwareConnectionConfiguration
{
    public string Mode { get; init; } = "";
    public string Port { get; init; } = "";
    public int BaudRate { get; init; }
    public string ConnectionId { get; init; } = "";
    public string LayoutId { get; init; } = "";
    public string DriverType { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string ConnectionString { get; init; } = "";
    public string DriverConfig { get; init; } = "";
    public bool CanTrackPower { get; init; }
    public bool CanLocoControl { get; init; }
    public bool CanTurnoutControl { get; init; }
    public bool CanDetection { get; init; }
    public bool CanSignalControl { get; init; }
    public bool CanRailCom { get; init; }
    public bool CanProgramming { get; init; }
    public bool IsPrimary { get; init; }
    public bool IsEnabled { get; init; } = true;
    public bool AutoConnect { get; init; } = true;
    public int SortOrder { get; init; }
    public int? SlotNumber { get; init; }
    public string Source { get; init; } = "renvatordesktop";

    /// <summary>
    /// Prints fixed text, so logging a record shows none of its field values, such as
    /// ConnectionString or DriverConfig.
    /// </summary>
    public override string ToString() => "HardwareConnectionConfiguration(redacted)";
}

/// <summary>
/// Row is the zero-based position in the snapshot, counting disabled rows; ConnectionId is the raw
/// text from that row.
/// </summary>
internal sealed record HardwareConnectionIssue(int Row, string ConnectionId, string Reason);

internal sealed record HardwareConnectionPlan(
    IReadOnlyList<HardwarePlannedConnection> Connections,
    IReadOnlyList<HardwareConnectionIssue> Issues)
{
    /// <summary>
    /// Cap on rows that parse successfully, checked before ambiguous rows are dropped.
    /// </summary>
    internal const int MaximumLiveConnections = 64;

    internal static HardwareConnectionPlan Build(HardwareConfigurationSnapshot snapshot, Guid layout)
    {
        // Scope errors fail the whole snapshot rather than producing issues.
        if (layout == Guid.Empty || snapshot.LayoutId != layout || snapshot.Connections.Count > 4096)
        {
            throw new InvalidDataException("hardware_configuration_scope_invalid");
        }

        var rows = new List<(int Row, HardwarePlannedConnection Connection)>();
        var issues = new List<HardwareConnectionIssue>();
        var identities = new Dictionary<Guid, List<int>>();
        var row = 0;
        foreach (var connection in snapshot.Connections)
        {
            if (connection is null
                || !Guid.TryParse(connection.LayoutId, out var connectionLayout)
                || connectionLayout != layout)
            {
                // A null row or a row from another layout also fails the whole build, unlike the
                // per-row errors caught below.
                throw new InvalidDataException("hardware_configuration_scope_invalid");
            }

            // Incremented before the disabled check, so issue rows match snapshot positions: with
            // rows [disabled, bad], the bad row is reported as 1.
            var currentRow = row++;
            if (!connection.IsEnabled)
            {
                continue;
            }

            try
            {
                if (!Guid.TryParse(connection.ConnectionId, out var id) || id == Guid.Empty)
                {
                    throw new InvalidDataException("hardware_connection_identity_invalid");
                }

                if (!identities.TryGetValue(id, out var rowsForIdentity))
                {
                    rowsForIdentity = [];
                    identities.Add(id, rowsForIdentity);
                }
                // Recorded before the endpoint is built, so a row that later fails still makes its
                // identity a duplicate: if rows 0 and 2 share an id and row 2's transport is
                // invalid, row 0 is also excluded as ambiguous.
                rowsForIdentity.Add(currentRow);

                var endpoint = HardwareTransportEndpoint.From(connection);
                // The copy normalizes ConnectionId and LayoutId to hyphenated D format and
                // replaces DriverType with the endpoint's protocol.
                rows.Add((currentRow, new HardwarePlannedConnection(id,
                    connection with
                    {
                        ConnectionId = id.ToString("D"),
                        LayoutId = layout.ToString("D"),
                        DriverType = endpoint.Protocol
                    }, endpoint)));
            }
            catch (Exception exception) when (exception is IOException
                                               or InvalidDataException
                                               or ArgumentException
                                               or System.Text.Json.JsonException)
            {
                // InvalidDataException messages are used as reason codes, and every other caught
                // exception becomes a generic transport reason.
                issues.Add(new HardwareConnectionIssue(currentRow, connection.ConnectionId,
                    exception is InvalidDataException invalidData
                        ? invalidData.Message
                        : "hardware_transport_invalid"));
            }
        }

        // Exceeding the cap throws for the whole snapshot, so 65 valid rows fail even if some
        // would later be excluded.
        if (rows.Count > MaximumLiveConnections)
        {
            throw new InvalidDataException("hardware_live_connection_limit");
        }

        var excluded = new HashSet<int>();
        // Every row with a repeated identity is excluded, and none of the copies is kept.
        foreach (var duplicate in rows.Where(c => identities[c.Connection.Id].Count > 1))
        {
            excluded.Add(duplicate.Row);
            issues.Add(new HardwareConnectionIssue(duplicate.Row,
                duplicate.Connection.Configuration.ConnectionId, "hardware_connection_ambiguous"));
        }

        for (var index = 0; index < rows.Count; index++)
        {
            // Pairwise check over at most 64 rows; a pair that shares an identity or a physical
            // transport excludes both rows.
            for (var other = index + 1; other < rows.Count; other++)
            {
                var left = rows[index];
                var right = rows[other];
                if (left.Connection.Id != right.Connection.Id
                    && !left.Connection.Endpoint.SamePhysicalTransport(right.Connection.Endpoint))
                {
                    continue;
                }
                foreach (var conflict in new[] { left, right })
                {
                    // Add returns false for a row that is already excluded, so this loop adds no
                    // second issue for it.
                    if (excluded.Add(conflict.Row))
                    {
                        issues.Add(new HardwareConnectionIssue(conflict.Row,
                            conflict.Connection.Configuration.ConnectionId,
                            "hardware_connection_ambiguous"));
                    }
                }
            }
        }

        // The remaining rows are sorted by Guid, so the output order doesn't depend on snapshot
        // order; issues keep the order in which they were added.
        return new HardwareConnectionPlan(Array.AsReadOnly(rows
            .Where(candidate => !excluded.Contains(candidate.Row))
            .Select(candidate => candidate.Connection)
            .OrderBy(connection => connection.Id)
            .ToArray()), issues.AsReadOnly());
    }
}
