/*
 * Reads the signed-in account's roster through the native roster client and maps it to
 * presentation items. Rolling stock and consists come from separate backend calls. A signed-out
 * failure yields an empty list, while any other failure throws with the operation name, message
 * and detail. Rolling stock is sorted by road name then road number, and consists by name. Review
 * notes from the cloud become presentation entries, or null when there are none.
 */
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.RenvaTor.Abstractions.Presentation;

namespace NorraTia.App.Navigation;

/// <summary>Reads the signed-in user's options-cloud roster (rolling stock and consists) through the native service.</summary>
public sealed class NativeRosterCatalog : IRosterCatalog
{
    private const string RollingStockOperation = "catalog.roster.rollingStock";
    private const string ConsistsOperation = "catalog.roster.consists";

    private readonly global::RenvaTor.Presentation.Accounts.INativeRosterCatalogClient _backend;

    public NativeRosterCatalog(global::RenvaTor.Presentation.Accounts.IUserAccountClient account)
    {
        _backend = account as global::RenvaTor.Presentation.Accounts.INativeRosterCatalogClient
            ?? throw new InvalidOperationException("This backend does not carry a roster.");
    }

    /// <summary>What the limited roster sent exceeded what this screen kept. Read it after every roster load.</summary>
    public RosterTruncation? LastRollingStockTruncation { get; private set; }

    public async Task<IReadOnlyList<RosterItem>> ListRollingStockAsync(CancellationToken cancellationToken = default)
    {
        var result = await _backend.ListRollingStockAsync(cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            // Signed out falls to the same empty screen rather than an error.
            // Every other reason is a real failure and is not dressed up as an empty fleet.
            LastRollingStockTruncation = null;
            return NativeCatalogFailure.SignedOut(result.ErrorMessage)
                ? Array.Empty<RosterItem>()
                : throw new NativeCatalogUnavailableException(RollingStockOperation, result.ErrorMessage, result.Detail);
        }
        // Set on every successful load, so a load without truncation clears the previous value; a
        // null roster leaves it null and returns an empty list.
        var truncation = result.Roster?.Truncated;
        LastRollingStockTruncation = truncation is null ? null : new RosterTruncation(truncation.Kept, truncation.Available);
        // Sorting follows the current culture and ignores case. Road numbers compare as text, so
        // "12" sorts before "9".
        return result.Roster is null
            ? Array.Empty<RosterItem>()
            :
            [
                .. result.Roster.RollingStock.Select(row => new RosterItem(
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
                    Review(row.NeedsReview)))
                .OrderBy(row => row.RoadName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => row.RoadNumber, StringComparer.CurrentCultureIgnoreCase),
            ];
    }

    public async Task<IReadOnlyList<RosterConsist>> ListConsistsAsync(CancellationToken cancellationToken = default)
    {
        var result = await _backend.ListConsistsAsync(cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            // A consist failure leaves LastRollingStockTruncation as the last rolling-stock load
            // set it.
            return NativeCatalogFailure.SignedOut(result.ErrorMessage)
                ? Array.Empty<RosterConsist>()
                : throw new NativeCatalogUnavailableException(ConsistsOperation, result.ErrorMessage, result.Detail);
        }
        // Members are sorted by Position before mapping, so each consist lists them in order.
        return result.Roster is null
            ? Array.Empty<RosterConsist>()
            :
            [
                .. result.Roster.Consists.Select(row => new RosterConsist(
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
                    Review(row.NeedsReview)))
                .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase),
            ];
    }

    /// <summary>
    /// Returns null rather than an empty list when the array is default or empty, so items without
    /// notes carry no list. A default Ids array becomes an empty one, since a default
    /// ImmutableArray cannot be enumerated.
    /// </summary>
    private static IReadOnlyList<PresentationReviewEntry>? Review(System.Collections.Immutable.ImmutableArray<CloudReviewEntry> entries)
    {
        if (entries.IsDefaultOrEmpty)
        {
            return null;
        }
        return
        [
            .. entries.Select(entry => new PresentationReviewEntry(
                entry.Reason,
                entry.Field,
                entry.Ids.IsDefault ? Array.Empty<Guid>() : entry.Ids.ToArray(),
                entry.BlocksOperation)),
        ];
    }
}
