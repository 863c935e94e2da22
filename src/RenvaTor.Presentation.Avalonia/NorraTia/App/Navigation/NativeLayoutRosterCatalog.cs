/*
 * Loads the open layout's roster once and serves both rolling stock and consists from that single
 * read. Listing rolling stock stores the snapshot, its truncation and its layout scope under a
 * lock. Listing consists claims that stored snapshot once and clears it, or reads again if none is
 * waiting, so calling rolling stock first spares a second backend read for the consists. A failed
 * read clears all cached state, and a signed-out failure becomes an empty no-layout snapshot
 * instead of an error.
 */
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>Reads the fleet of the currently open layout for Vehicles.</summary>
public sealed class NativeLayoutRosterCatalog : IRosterCatalog
{
    private const string Operation = "catalog.roster.layout";

    private readonly global::RenvaTor.Presentation.Accounts.INativePackageRosterClient _backend;
    /// <summary>
    /// Guards the three cached fields, since the awaits here resume without the captured context
    /// and callers may be on different threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Snapshot left by the last rolling-stock read for the next consists call; it is handed out at
    /// most once.
    /// </summary>
    private PackageRosterSnapshot? _unclaimedConsists;
    private RosterTruncation? _truncation;
    private RosterLayoutScope? _scope;

    public NativeLayoutRosterCatalog(global::RenvaTor.Presentation.Accounts.IUserAccountClient account)
    {
        _backend = account as global::RenvaTor.Presentation.Accounts.INativePackageRosterClient
            ?? throw new InvalidOperationException("This backend does not read a layout roster.");
    }

    public RosterTruncation? LastRollingStockTruncation
    {
        get
        {
            lock (_gate) { return _truncation; }
        }
    }

    public RosterLayoutScope? LastLayoutScope
    {
        get
        {
            lock (_gate) { return _scope; }
        }
    }

    public async Task<IReadOnlyList<RosterItem>> ListRollingStockAsync(CancellationToken cancellationToken = default)
    {
        var read = await ReadAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            // Overwrites any earlier unclaimed snapshot, so the next consists call uses the latest
            // read.
            _unclaimedConsists = read;
            _truncation = read.Truncated is null ? null : new RosterTruncation(read.Truncated.Kept, read.Truncated.Available);
            _scope = read.LayoutId is null ? RosterLayoutScope.NoLayoutOpen : new RosterLayoutScope(read.LayoutId, read.LayoutName);
        }
        return
        [
            .. read.RollingStock.Select(row => new RosterItem(
                row.Id,
                row.Name,
                row.RoadName,
                row.RoadNumber,
                row.DccAddress,
                row.RollingStockType,
                row.Scale,
                row.DecoderFamily,
                row.DecoderModel,
                row.OdometerMiles,
                row.HasSpeedProfile,
                row.HasPhoto,
                row.ActiveConsistId,
                NeedsReview: null)),
        ];
    }

    public async Task<IReadOnlyList<RosterConsist>> ListConsistsAsync(CancellationToken cancellationToken = default)
    {
        PackageRosterSnapshot? read;
        lock (_gate)
        {
            read = _unclaimedConsists;
            _unclaimedConsists = null;
        }
        // Only an unclaimed snapshot is reused. A second consists call, or one with no
        // rolling-stock call before it, reads the backend again.
        read ??= await ReadAsync(cancellationToken).ConfigureAwait(false);
        // Members are sorted by Position, so each consist lists them in order whatever order the
        // snapshot holds.
        return
        [
            .. read.Consists.Select(row => new RosterConsist(
                row.Id,
                row.Name,
                row.ConsistAddress,
                row.ConsistType,
                row.IsActive,
                row.LeadLocomotiveId,
                [
                    .. row.Members.OrderBy(member => member.Position).Select(member => new RosterConsistMember(
                        member.RollingStockId,
                        member.DccAddress,
                        member.Position,
                        member.FacingForward)),
                ],
                NeedsReview: null)),
        ];
    }

    private async Task<PackageRosterSnapshot> ReadAsync(CancellationToken cancellationToken)
    {
        var result = await _backend.ReadPackageRosterAsync(cancellationToken).ConfigureAwait(false);
        if (result.Success && result.Roster is not null)
        {
            return result.Roster;
        }
        // Clearing here keeps a failed read from leaving an earlier layout's truncation, scope or
        // snapshot behind.
        lock (_gate)
        {
            _unclaimedConsists = null;
            _truncation = null;
            _scope = null;
        }
        // Signed out falls through to the same empty read the vehicles screen uses for no open layout;
        // every other reason is a real failure with something in it to show.
        return NativeCatalogFailure.SignedOut(result.ErrorMessage)
            ? PackageRosterSnapshot.NoLayoutOpen(null)
            : throw new NativeCatalogUnavailableException(Operation, result.ErrorMessage);
    }
}
