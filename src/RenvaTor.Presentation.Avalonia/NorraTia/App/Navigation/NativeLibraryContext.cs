/*
 * Two desktop adapters live here. The layout context forwards reads and Changed subscriptions to a
 * wrapped context and ignores selection requests. The hardware catalog handles each list, create,
 * update or delete in the same order. It reads the organization files, checks that the requested
 * layout is still the selected one, then reads that layout's hardware catalog. Create, update and
 * delete then send a save. The editor client is the account client cast to
 * IHardwareConnectionsClient, and it is drained after every read and save. Write failures other
 * than cancellation come back as HardwareWriteResult.Fail messages, while ListAsync lets read
 * exceptions propagate.
 */
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// Layout context for the native screens that passes the current selection,
/// its state and change notifications through to an inner
/// <see cref="ICurrentLayoutContext"/>. Selecting and clearing through this
/// context do nothing.
/// </summary>
public sealed class NativeLibraryLayoutContext : ICurrentLayoutContext
{
    /// <summary>
    /// Holds all the selection state this context reports; no null check is made, so a null inner
    /// fails on first use.
    /// </summary>
    private readonly ICurrentLayoutContext _inner;

    public NativeLibraryLayoutContext(ICurrentLayoutContext inner)
    {
        _inner = inner;
    }

    public LayoutSelection Current => _inner.Current;

    public bool HasSelection => _inner.HasSelection;

    /// <summary>
    /// Handlers are stored on the inner context, so subscribers hear every change made there,
    /// including selections made through other contexts.
    /// </summary>
    public event EventHandler? Changed
    {
        add => _inner.Changed += value;
        remove => _inner.Changed -= value;
    }

    /// <summary>
    /// Ignores every argument, so Current and HasSelection keep showing only what was selected on
    /// the inner context.
    /// </summary>
    public void Select(
        Guid layoutId,
        string layoutName,
        IReadOnlyList<string>? supportedRoles = null)
    {
    }

    public void Clear()
    {
    }
}

/// <summary>
/// Desktop projection of <see cref="IHardwareConnectionsClient"/> behind the
/// Hardware Setup screens. Writes are refused while editing is locked, when a
/// slot is already taken or when the connection is not valid for the layout.
/// </summary>
public sealed class NativeHardwareConnectionCatalog : IHardwareConnectionCatalog
{
    private readonly IUserAccountClient account;
    /// <summary>
    /// Written into the Source field of every created or updated row.
    /// </summary>
    private const string Source = "renvatordesktop";

    public NativeHardwareConnectionCatalog(IUserAccountClient account)
    {
        this.account = account;
    }

    public async Task<IReadOnlyList<HardwareConnection>> ListAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // Exceptions from ReadAsync, such as no open layout or a changed layout, are not caught
        // here and reach the caller. Rows are mapped with the verified read.LayoutId rather than
        // each row's own layout string.
        var (read, read_catalog) = await ReadAsync(layoutId, cancellationToken).ConfigureAwait(true);
        return read_catalog.Connections
            .Select(row => Map(row, read.LayoutId))
            .ToArray();
    }

    /// <summary>
    /// A null connection id makes WriteAsync build a brand-new row instead of looking one up.
    /// </summary>
    public Task<HardwareWriteResult> CreateAsync(
        Guid layoutId,
        HardwareConnectionEdit edit,
        CancellationToken cancellationToken = default)
        => WriteAsync(layoutId, null, edit, cancellationToken);

    public async Task<HardwareWriteResult> UpdateAsync(
        Guid connectionId,
        HardwareConnectionEdit edit,
        CancellationToken cancellationToken = default)
    {
        Guid layout_id;
        try
        {
            // Only the connection id is given, so the layout comes from the current selection.
            // ReadAsync re-reads the selection later, and a switch in between fails with the
            // layout-changed message.
            layout_id = await SelectedLayoutAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see a cancelled task rather than a failure
            // message.
            throw;
        }
        catch (Exception ex)
        {
            return HardwareWriteResult.Fail(ex.Message);
        }

        return await WriteAsync(layout_id, connectionId, edit, cancellationToken).ConfigureAwait(true);
    }

    public async Task<HardwareWriteResult> DeleteAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        try
        {
            var layout_id = await SelectedLayoutAsync(cancellationToken).ConfigureAwait(true);
            var (read, read_catalog) = await ReadAsync(layout_id, cancellationToken).ConfigureAwait(true);
            // The lock check comes before the existence check, so a locked catalog reports the
            // lock even for an unknown id.
            if (!read_catalog.EditingAvailable)
            {
                return HardwareWriteResult.Fail(Locked(read_catalog));
            }

            // Rows whose ConnectionId does not parse as a Guid can never match, so they cannot be
            // deleted by id.
            if (!read_catalog.Connections.Any(row =>
                    Guid.TryParse(row.ConnectionId, out var id) && id == connectionId))
            {
                return HardwareWriteResult.Fail("That connection is no longer on the layout. Refresh the list.");
            }

            // A delete is a save with no connection and a ClearConnectionId. It carries the
            // catalog and definition revisions captured by the read.
            var remove_connection = new SaveHardwareConnectionRequest(
                read.MountId,
                read.LayoutId,
                read.ExpectedCatalogRevision,
                read.ExpectedDefinitionRevision,
                Connection: null,
                ClearConnectionId: connectionId);
            return await SaveAsync(read, remove_connection, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return HardwareWriteResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Validated create/update: refuses an occupied slot before the runtime
    /// ever sees the row, then sends one save for the edited connection.
    /// </summary>
    private async Task<HardwareWriteResult> WriteAsync(
        Guid layoutId,
        Guid? connectionId,
        HardwareConnectionEdit edit,
        CancellationToken cancellationToken)
    {
        try
        {
            var (read, read_catalog) = await ReadAsync(layoutId, cancellationToken).ConfigureAwait(true);
            if (!read_catalog.EditingAvailable)
            {
                return HardwareWriteResult.Fail(Locked(read_catalog));
            }

            // Updates look up the row by parsed id, and a miss throws, which the catch below turns
            // into a Fail. Creates get a fresh id and a sort order one above the current maximum.
            // Existing orders 0, 3 and 5 give 6, and an empty catalog gives 0.
            var existing = connectionId is { } id
                ? read_catalog.Connections.FirstOrDefault(row =>
                    Guid.TryParse(row.ConnectionId, out var current) && current == id)
                  ?? throw new InvalidOperationException("That connection is no longer on the layout. Refresh the list.")
                : new HardwareConnectionSettings
                {
                    ConnectionId = Guid.NewGuid().ToString("D"),
                    LayoutId = read.LayoutId.ToString("D"),
                    SortOrder = read_catalog.Connections.IsEmpty
                        ? 0
                        : read_catalog.Connections.Max(row => row.SortOrder) + 1
                };
            // Copies the base row and overwrites the edited fields. Mode takes the driver type,
            // Port is cleared and BaudRate is zeroed. A null DriverConfig becomes an empty string.
            // New rows keep the computed sort order and ignore edit.SortOrder. A null edit slot
            // keeps the row's existing slot.
            var value = existing with
            {
                DriverType = edit.DriverType,
                Mode = edit.DriverType,
                DisplayName = edit.DisplayName.Trim(),
                ConnectionString = edit.ConnectionString.Trim(),
                Port = "",
                BaudRate = 0,
                DriverConfig = edit.DriverConfig ?? "",
                IsPrimary = edit.IsPrimary,
                IsEnabled = edit.IsEnabled,
                AutoConnect = edit.AutoConnect,
                SortOrder = connectionId is null ? existing.SortOrder : edit.SortOrder,
                SlotNumber = edit.SlotNumber ?? existing.SlotNumber,
                Source = Source
            };
            // The capability bits come from the edit's booleans and are applied after the field
            // copy.
            value = HardwareConnectionCapabilities.Apply(value, Flags(edit));
            // A slot clashes only with a different row that has a non-blank DriverType. If rows A
            // and B both have a driver and B holds slot 3, moving A to slot 3 fails, while a row
            // with a blank driver never blocks. A null slot skips this check.
            if (value.SlotNumber is { } slot
                && read_catalog.Connections.Any(row =>
                    row.ConnectionId != value.ConnectionId
                    && !string.IsNullOrWhiteSpace(row.DriverType)
                    && row.SlotNumber == slot))
            {
                return HardwareWriteResult.Fail(
                    $"Slot {slot} is already taken by another connection on this layout. Choose a free slot (1-20).");
            }

            // The refusal text is the first non-null of the capability refusal, the WiThrottle
            // endpoint refusal and a generic message.
            if (!HardwareConnectionsValidation.ValidConnection(value, read.LayoutId))
            {
                return HardwareWriteResult.Fail(
                    HardwareConnectionCapabilities.Refusal(value)
                    ?? WiThrottleEndpointRule.Refuse(value.DriverType, value.ConnectionString)
                    ?? "The connection is not valid for this layout. Check the driver, name and connection.");
            }

            // The save carries the revisions from the read, tying it to the catalog state the
            // checks above were made against.
            var save = new SaveHardwareConnectionRequest(
                read.MountId,
                read.LayoutId,
                read.ExpectedCatalogRevision,
                read.ExpectedDefinitionRevision,
                value);
            return await SaveAsync(read, save, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return HardwareWriteResult.Fail(ex.Message);
        }
    }

    private async Task<HardwareWriteResult> SaveAsync(
        ReadHardwareConnectionsRequest read,
        SaveHardwareConnectionRequest write,
        CancellationToken cancellationToken)
    {
        // Editor throws when the account client cannot edit hardware. That exception and any save
        // exception reach the caller's catch, after the drain in finally has run.
        var editor = Editor();
        HardwareConnectionsResult result;
        try
        {
            result = await editor.SaveHardwareConnectionAsync(write, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            await editor.DrainHardwareConnectionsAsync().ConfigureAwait(true);
        }

        if (!result.Success)
        {
            // One known error code is translated into slot text. Other errors pass through raw,
            // and a missing message becomes a fixed code string.
            var message = result.ErrorMessage == "organization_hardware_slot_taken"
                ? "That slot is already taken by another connection on this layout. Choose a free slot (1-20)."
                : result.ErrorMessage ?? "hardware_save_rejected";
            return HardwareWriteResult.Fail(message);
        }

        // Even a successful save is reported as a failure unless the result matches both the read
        // and the write requests.
        return HardwareConnectionsValidation.Matches(result, read, write)
            ? HardwareWriteResult.Ok()
            : HardwareWriteResult.Fail("The layout changed while saving. Refresh the list and try again.");
    }

    /// <summary>
    /// Throws InvalidOperationException on every failed step, so callers convert it or let it
    /// propagate.
    /// </summary>
    private async Task<(ReadHardwareConnectionsRequest Read, HardwareConnectionsSnapshot Catalog)> ReadAsync(
        Guid layoutId,
        CancellationToken cancellationToken)
    {
        var files = await account.GetOrganizationFilesAsync(cancellationToken).ConfigureAwait(true);
        if (!files.Success)
        {
            throw new InvalidOperationException(files.ErrorMessage ?? "The open files could not be read.");
        }

        // Both a mount and a selected layout are needed, because the read request is keyed by
        // them.
        if (files.Files.MountId is not { } mount || files.Files.SelectedLayoutId is not { } selected)
        {
            throw new InvalidOperationException(
                "Select a layout first. Hardware connections belong to the open layout.");
        }

        // Guards against the user opening another layout after the screen was opened for layoutId.
        if (selected != layoutId)
        {
            throw new InvalidOperationException("The open layout changed. Reopen Hardware Setup.");
        }

        // Single throws if the selected layout is missing from Layouts or appears more than once.
        var layout = files.Files.Layouts.Single(row => row.LayoutId == selected);
        // Captures the catalog revision and the layout's definition revision, which later saves
        // send back and results are compared against.
        var read = new ReadHardwareConnectionsRequest(
            mount,
            layout.LayoutId,
            files.Files.CatalogRevision,
            layout.DefinitionRevision);
        var editor = Editor();
        HardwareConnectionsResult result;
        try
        {
            result = await editor.ReadHardwareConnectionsAsync(read, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            // The drain runs whether the read succeeds, fails or is cancelled.
            await editor.DrainHardwareConnectionsAsync().ConfigureAwait(true);
        }

        if (!result.Success || result.Catalog is null)
        {
            throw new InvalidOperationException(result.ErrorMessage ?? "The hardware connections could not be read.");
        }

        // A result that does not match the request means the files moved on during the read.
        if (!HardwareConnectionsValidation.Matches(result, read))
        {
            throw new InvalidOperationException("The layout changed while reading. Refresh the list.");
        }

        return (read, result.Catalog);
    }

    /// <summary>
    /// Checks only success and selection, not the mount. ReadAsync then repeats the full checks
    /// against the layout id returned here.
    /// </summary>
    private async Task<Guid> SelectedLayoutAsync(CancellationToken cancellationToken)
    {
        var files = await account.GetOrganizationFilesAsync(cancellationToken).ConfigureAwait(true);
        if (!files.Success || files.Files.SelectedLayoutId is not { } selected)
        {
            throw new InvalidOperationException(
                "Select a layout first. Hardware connections belong to the open layout.");
        }

        return selected;
    }

    /// <summary>
    /// The cast is redone on every call. The account client must also implement
    /// IHardwareConnectionsClient, or every write fails with this message.
    /// </summary>
    private IHardwareConnectionsClient Editor()
        => account as IHardwareConnectionsClient
           ?? throw new InvalidOperationException("This backend does not edit hardware connections.");

    /// <summary>
    /// Only the active-session reason is reworded. Any other reason code is shown as is, and a null
    /// reason gets a generic sentence.
    /// </summary>
    private static string Locked(HardwareConnectionsSnapshot catalog)
        => catalog.EditingReason is "organization_session_active"
            ? "Hardware changes are locked while an operating session is running. End the session first, then configure hardware here."
            : catalog.EditingReason ?? "Hardware changes are not available right now.";

    /// <summary>
    /// Each true capability ORs in its bit, so an edit with every capability false yields None.
    /// </summary>
    private static HardwareConnectionCapabilities.Capability Flags(HardwareConnectionEdit edit)
    {
        var flags = HardwareConnectionCapabilities.Capability.None;
        if (edit.CanTrackPower) flags |= HardwareConnectionCapabilities.Capability.TrackPower;
        if (edit.CanLocoControl) flags |= HardwareConnectionCapabilities.Capability.LocoControl;
        if (edit.CanTurnoutControl) flags |= HardwareConnectionCapabilities.Capability.TurnoutControl;
        if (edit.CanDetection) flags |= HardwareConnectionCapabilities.Capability.Detection;
        if (edit.CanSignalControl) flags |= HardwareConnectionCapabilities.Capability.SignalControl;
        if (edit.CanRailCom) flags |= HardwareConnectionCapabilities.Capability.RailCom;
        if (edit.CanProgramming) flags |= HardwareConnectionCapabilities.Capability.Programming;
        return flags;
    }

    /// <summary>
    /// An unparsable ConnectionId maps to Guid.Empty. The layout comes from the parameter, and a
    /// blank DriverConfig becomes null. The literal false and null are passed for every row.
    /// </summary>
    private static HardwareConnection Map(HardwareConnectionSettings row, Guid layoutId)
        => new(
            Guid.TryParse(row.ConnectionId, out var id) ? id : Guid.Empty,
            layoutId,
            row.DriverType,
            row.ConnectionString,
            row.DisplayName,
            row.CanTrackPower,
            row.CanLocoControl,
            row.CanTurnoutControl,
            row.CanDetection,
            row.CanSignalControl,
            row.CanRailCom,
            row.CanProgramming,
            row.IsPrimary,
            row.IsEnabled,
            row.AutoConnect,
            row.SortOrder,
            false,
            null,
            row.SlotNumber,
            string.IsNullOrWhiteSpace(row.DriverConfig) ? null : row.DriverConfig);
}
