/*
 * Checks hardware connection requests, connection rows and catalog snapshots before they are sent
 * or trusted, and decides whether a returned catalog answers a given read or save. Rows are
 * checked at two levels: ValidStoredConnection covers ids, the layout and string bounds for any
 * catalog row, and ValidConnection adds the driver, text, baud and JSON driver-config rules for
 * rows a user submits. Matches layers the checks: request, then snapshot, then revision match,
 * then the saved or cleared target row, then an optional comparison with the catalog the save
 * started from.
 */
using System.Text;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class HardwareConnectionsValidation
{
    /// <summary>
    /// Upper bound for every string field, applied both to its UTF-16 length and to its strict
    /// UTF-8 byte count.
    /// </summary>
    public const int MaximumFieldBytes = 1_048_576;
    /// <summary>
    /// No byte-order mark; throwOnInvalidBytes makes encoding a lone surrogate throw, which Bounded
    /// turns into a rejection.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Driver types that a submitted row may name, compared case-sensitively.
    /// </summary>
    static readonly HashSet<string> Drivers = HardwareConnectionCapabilities.Profiles
        .Select(profile => profile.DriverType).ToHashSet(StringComparer.Ordinal);

    public static bool ValidRequest(ReadHardwareConnectionsRequest? request) =>
        request is not null && request.MountId != Guid.Empty && request.LayoutId != Guid.Empty &&
        request.ExpectedCatalogRevision > 0 && request.ExpectedDefinitionRevision > 0;

    /// <summary>
    /// A save either carries a connection with no clear id, or carries a non-empty clear id with no
    /// connection, never both; the serialized request must also fit in 2,097,152 bytes.
    /// </summary>
    public static bool ValidRequest(SaveHardwareConnectionRequest? request) =>
        request is not null && ValidRequest(ReadRequest(request)) &&
        (request.Connection is null ? request.ClearConnectionId is { } id && id != Guid.Empty
            : request.ClearConnectionId is null && ValidConnection(request.Connection, request.LayoutId)) &&
        JsonSerializer.SerializeToUtf8Bytes(request, AccountProtocol.Json).Length <= 2_097_152;

    /// <summary>
    /// Matches compares this projection with the read request by value, so a save is tied to
    /// exactly one read.
    /// </summary>
    public static ReadHardwareConnectionsRequest ReadRequest(SaveHardwareConnectionRequest request) =>
        new(request.MountId, request.LayoutId, request.ExpectedCatalogRevision, request.ExpectedDefinitionRevision);

    /// <summary>
    /// The SlotNumber pattern fails for a null slot, so a row may omit its slot; Port is optional
    /// but limited to 500 characters.
    /// </summary>
    public static bool ValidConnection(HardwareConnectionSettings? row, Guid layoutId)
    {
        if (!ValidStoredConnection(row, layoutId) || !Drivers.Contains(row!.DriverType) ||
            row.Mode.Length > 0 && row.Mode != row.DriverType ||
            !Text(row.DisplayName, 200) || !Text(row.ConnectionString, 500) ||
            !Text(row.Port, 500, false) || row.BaudRate is < 0 or > 4_000_000 ||
            row.SlotNumber is < 1 or > 20 || !Text(row.Source, 50))
        {
            return false;
        }
        if (HardwareConnectionCapabilities.Refusal(row) is not null ||
            WiThrottleEndpointRule.Refuse(row.DriverType, row.ConnectionString) is not null)
        {
            return false;
        }
        // An empty Port means the trimmed connection string doubles as the host.
        var endpoint = row.ConnectionString.Trim();
        var host = row.Port.Length == 0 ? endpoint : row.Port.Trim();
        // Without a driver config there is nowhere to state a baud rate or a separate host, so
        // baud must be 0 and Port must be empty or equal the connection string after trimming.
        if (string.IsNullOrWhiteSpace(row.DriverConfig))
        {
            return row.BaudRate == 0 && host == endpoint;
        }
        try
        {
            using var document = JsonDocument.Parse(row.DriverConfig);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // Listener drivers may name a bind interface under "host"; when that key is present it
            // must be a string the endpoint rule accepts.
            if (WiThrottleEndpointRule.IsListener(row.DriverType) &&
                document.RootElement.TryGetProperty("host", out var configured) &&
                (configured.ValueKind != JsonValueKind.String ||
                    WiThrottleEndpointRule.RefuseBindInterface(configured.GetString()) is not null))
            {
                return false;
            }
            // A non-zero baud must appear as an Int32 under "baud" or "fallbackBaud"; for example
            // BaudRate 115200 with {"fallbackBaud":115200} passes, while {"baud":"115200"} fails
            // because the value is a string.
            return row.BaudRate == 0 || new[] { "baud", "fallbackBaud" }.Any(name =>
                document.RootElement.TryGetProperty(name, out var value) &&
                value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) &&
                number == row.BaudRate);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Looser than ValidConnection and applied to every catalog row: ids must parse, the connection
    /// id must be non-empty, the row must belong to the given layout and every string must be
    /// bounded.
    /// </summary>
    public static bool ValidStoredConnection(HardwareConnectionSettings? row, Guid layoutId) =>
        row is not null && Guid.TryParse(row.ConnectionId, out var id) && id != Guid.Empty &&
        Guid.TryParse(row.LayoutId, out var connectedLayout) && connectedLayout == layoutId &&
        Strings(row).All(Bounded);

    static IEnumerable<string> Strings(HardwareConnectionSettings row) =>
    [
        row.Mode, row.Port, row.ConnectionId, row.LayoutId, row.DriverType, row.DisplayName,
        row.ConnectionString, row.DriverConfig, row.Source
    ];

    /// <summary>
    /// UTF-8 never takes fewer bytes than UTF-16 code units, so an over-long string fails before
    /// bytes are counted.
    /// </summary>
    static bool Bounded(string? value)
    {
        if (value is null || value.Length > MaximumFieldBytes)
        {
            return false;
        }
        try { return StrictUtf8.GetByteCount(value) <= MaximumFieldBytes; }
        catch (EncoderFallbackException) { return false; }
    }

    static bool Text(string? value, int maximum, bool required = true) =>
        value is not null && value.Length <= maximum &&
        (!required || !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Rewrites both id strings in "D" form so that differently formatted ids still compare equal;
    /// Guid.Parse throws on a bad id, so rows must already pass ValidStoredConnection.
    /// </summary>
    static HardwareConnectionSettings Identity(HardwareConnectionSettings row) =>
        row with
        {
            ConnectionId = Guid.Parse(row.ConnectionId).ToString("D"),
            LayoutId = Guid.Parse(row.LayoutId).ToString("D")
        };

    /// <summary>
    /// Gives the form a stored row is expected to take: Mode copies DriverType, text fields are
    /// trimmed, and an empty Port takes the trimmed connection string.
    /// </summary>
    public static HardwareConnectionSettings CanonicalConnection(HardwareConnectionSettings row)
    {
        row = Identity(row);
        return row with
        {
            Mode = row.DriverType,
            DisplayName = row.DisplayName.Trim(),
            ConnectionString = row.ConnectionString.Trim(),
            Port = row.Port.Length == 0 ? row.ConnectionString.Trim() : row.Port.Trim(),
            Source = row.Source.Trim()
        };
    }

    /// <summary>
    /// Record equality after id normalization, so every other field must match exactly.
    /// </summary>
    public static bool SameConnection(HardwareConnectionSettings left, HardwareConnectionSettings right) =>
        Identity(left) == Identity(right);

    /// <summary>
    /// The shape a cleared row keeps; DisplayName, SortOrder and SlotNumber are not checked here,
    /// and Matches compares the first two with the previous catalog.
    /// </summary>
    static bool Cleared(HardwareConnectionSettings row) =>
        row.Mode.Length == 0 && row.Port.Length == 0 && row.BaudRate == 0 &&
        row.DriverType.Length == 0 && row.ConnectionString.Length == 0 &&
        row.DriverConfig.Length == 0 && row.Source == "renvatordesktop" &&
        !row.CanTrackPower && !row.CanLocoControl && !row.CanTurnoutControl &&
        !row.CanDetection && !row.CanSignalControl && !row.CanRailCom && !row.CanProgramming &&
        !row.IsPrimary && !row.IsEnabled && !row.AutoConnect;

    public static bool ValidSnapshot(HardwareConnectionsResult result)
    {
        var catalog = result.Catalog;
        // A missing catalog is acceptable only on failure, whatever the error message.
        if (catalog is null) { return !result.Success; }
        var files = result.Files;
        // The catalog must agree with the account's authorized organization and with the files
        // state: same mount, selected layout and catalog revision, no change or stop in progress,
        // and a layout entry whose definition revision and name match.
        if (!result.Success || !UserAccountOperating.OperatesLocally(result.Account) ||
            result.ErrorMessage is not null || catalog.MountId == Guid.Empty ||
            catalog.OrganizationId == Guid.Empty || catalog.LayoutId == Guid.Empty ||
            catalog.OrganizationId != result.Account.AuthorizedOrganizationId ||
            catalog.MountId != files.MountId || catalog.OrganizationId != files.OrganizationId ||
            catalog.LayoutId != files.SelectedLayoutId || files.IsChanging || files.IsStopping ||
            catalog.CatalogRevision <= 0 || catalog.CatalogRevision != files.CatalogRevision ||
            catalog.DefinitionRevision <= 0 || files.Layouts.IsDefault ||
            files.Layouts.FirstOrDefault(row => row.LayoutId == catalog.LayoutId) is not { } selectedFile ||
            selectedFile.DefinitionRevision != catalog.DefinitionRevision ||
            selectedFile.Name != catalog.LayoutName || catalog.Connections.IsDefault ||
            catalog.Connections.Length > 4096 ||
            !catalog.Connections.All(row => ValidStoredConnection(row, catalog.LayoutId)) ||
            catalog.Connections.Select(row => Guid.Parse(row.ConnectionId)).Distinct().Count() !=
                catalog.Connections.Length)
        {
            return false;
        }
        // Editing may be unavailable only for the one stated reason, and when editing is available
        // no reason may be given.
        return catalog.EditingAvailable
            ? catalog.EditingReason is null
            : catalog.EditingReason == "organization_session_active";
    }

    public static bool Matches(
        HardwareConnectionsResult? result, ReadHardwareConnectionsRequest? request,
        SaveHardwareConnectionRequest? save = null,
        HardwareConnectionsSnapshot? previousCatalog = null)
    {
        if (!ValidRequest(request) || result is null || !ValidSnapshot(result) ||
            result!.Catalog is not { } catalog || catalog.MountId != request!.MountId ||
            catalog.LayoutId != request.LayoutId)
        {
            return false;
        }
        var requestedRevision = catalog.CatalogRevision == request.ExpectedCatalogRevision &&
            catalog.DefinitionRevision == request.ExpectedDefinitionRevision;
        // A plain read requires the exact revisions it asked for.
        if (save is null)
        {
            return requestedRevision;
        }
        if (!ValidRequest(save) || ReadRequest(save) != request || !catalog.EditingAvailable)
        {
            return false;
        }
        // A save either leaves both revisions unchanged or raises each by exactly one; for
        // example, expected 7/3 accepts 7/3 or 8/4 but rejects 8/3, and long.MaxValue is excluded
        // so the +1 cannot overflow.
        if (!requestedRevision &&
            (request.ExpectedCatalogRevision == long.MaxValue ||
                request.ExpectedDefinitionRevision == long.MaxValue ||
                catalog.CatalogRevision != request.ExpectedCatalogRevision + 1 ||
                catalog.DefinitionRevision != request.ExpectedDefinitionRevision + 1))
        {
            return false;
        }
        // Parsing is safe because ValidRequest(save) has already checked this id.
        var targetId = save.Connection is { } submitted
            ? Guid.Parse(submitted.ConnectionId)
            : save.ClearConnectionId!.Value;
        // Ids are unique in a valid snapshot, so SingleOrDefault cannot throw.
        var stored = catalog.Connections.SingleOrDefault(row =>
            Guid.Parse(row.ConnectionId) == targetId);
        // A saved row must equal its canonical form (a row sent without a slot number takes the one
        // the layout assigns it); a clear must leave the row present in the cleared shape.
        if (stored is null || (save.Connection is { } connection
            ? CanonicalConnection(connection) with { SlotNumber = connection.SlotNumber ?? stored.SlotNumber } != stored
            : !Cleared(stored)))
        {
            return false;
        }
        if (previousCatalog is null)
        {
            return true;
        }
        // The previous catalog must be the state the save started from, with the expected
        // revisions and valid, unique rows.
        if (previousCatalog.MountId != request.MountId ||
            previousCatalog.LayoutId != request.LayoutId ||
            previousCatalog.OrganizationId != catalog.OrganizationId ||
            previousCatalog.CatalogRevision != request.ExpectedCatalogRevision ||
            previousCatalog.DefinitionRevision != request.ExpectedDefinitionRevision ||
            previousCatalog.Connections.IsDefault ||
            previousCatalog.Connections.Any(row => !ValidStoredConnection(row, request.LayoutId)) ||
            previousCatalog.Connections.Select(row => Guid.Parse(row.ConnectionId)).Distinct().Count() !=
                previousCatalog.Connections.Length)
        {
            return false;
        }
        var previous = previousCatalog.Connections.SingleOrDefault(row =>
            Guid.Parse(row.ConnectionId) == targetId);
        // A clear must target a row that already existed and must keep its DisplayName and
        // SortOrder.
        if (save.ClearConnectionId is not null &&
            (previous is null || previous.DisplayName != stored.DisplayName ||
                previous.SortOrder != stored.SortOrder))
        {
            return false;
        }
        // Every other row must survive unchanged, and only the target may be added or kept; for
        // example, 3 previous rows including the target leave 2 unrelated rows, so the result must
        // hold exactly 3.
        var unrelated = previousCatalog.Connections.Where(
            row => Guid.Parse(row.ConnectionId) != targetId).ToArray();
        return catalog.Connections.Length == unrelated.Length + 1 &&
            unrelated.All(row => catalog.Connections.Any(next => SameConnection(row, next)));
    }
}
