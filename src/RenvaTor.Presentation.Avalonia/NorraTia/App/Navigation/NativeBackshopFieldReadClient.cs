/*
 * Turns the account's native backshop catalog into field read results for today's board and for a
 * single work item. Each read awaits the backend once and then either hands off to Failed or maps
 * the contract rows into field records. Timestamps arrive as text and are parsed to UTC, while
 * optional ones stay null. Both reads share the work item mapping, so today's list and the detail
 * view build items the same way.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using Contracts = RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.Shared.Backshop;

namespace NorraTia.App.Navigation;

/// <summary>The packaged field path's backshop reads. A signed-out or unavailable catalog reads as signed out;
/// any other failure carries a described reason.</summary>
public sealed class NativeBackshopFieldReadClient : IBackshopFieldReadClient
{
    const string TodayOperation = "catalog.backshop.today";
    const string WorkItemOperation = "catalog.backshop.workItem";

    private readonly INativeBackshopCatalogClient backend;

    public NativeBackshopFieldReadClient(IUserAccountClient account)
    {
        // The cast makes construction throw when the account lacks the backshop catalog, so a
        // wrong backend fails here rather than on the first read.
        backend = account as INativeBackshopCatalogClient
            ?? throw new InvalidOperationException("This backend does not carry the backshop board.");
    }

    public async Task<BackshopFieldReadResult<BackshopFieldTodayResponse>> GetTodayAsync(
        CancellationToken cancellationToken = default)
    {
        var result = await backend.GetBackshopTodayAsync(cancellationToken).ConfigureAwait(false);
        // A success flag without a Backshop or Today payload still counts as failure, and the
        // backend's ErrorMessage, possibly null, becomes the reason.
        if (!result.Success || result.Backshop?.Today is not { } today)
            return Failed<BackshopFieldTodayResponse>(TodayOperation, result.ErrorMessage);

        return new BackshopFieldReadResult<BackshopFieldTodayResponse>(new BackshopFieldTodayResponse(
            Utc(today.GeneratedAtUtc),
            today.OrganizationTimeZoneId,
            today.WorkItems.Select(WorkItem).ToList(),
            today.Sessions.Select(row => new BackshopFieldSession(
                row.Id, row.PublicId, row.Title, row.Kind, row.Status,
                Utc(row.StartsAtUtc), Utc(row.EndsAtUtc), row.LocationName, row.SignupCount)).ToList(),
            today.Counters.Select(row => new BackshopFieldCounter(
                row.Id, row.ComponentKey, row.CounterType, row.Value, row.Source, OptionalUtc(row.LastAccruedAtUtc))).ToList()));
    }

    public async Task<BackshopFieldReadResult<BackshopFieldWorkItemDetail>> GetWorkItemAsync(
        Guid workItemId, CancellationToken cancellationToken = default)
    {
        var result = await backend.GetBackshopWorkItemAsync(workItemId, cancellationToken).ConfigureAwait(false);
        // As with today's read, success only counts when the WorkItem payload is present; a null
        // reason reaches the described-failure branch of Failed.
        if (!result.Success || result.Backshop?.WorkItem is not { } detail)
            return Failed<BackshopFieldWorkItemDetail>(WorkItemOperation, result.ErrorMessage);

        return new BackshopFieldReadResult<BackshopFieldWorkItemDetail>(new BackshopFieldWorkItemDetail(
            WorkItem(detail.WorkItem),
            detail.History.Select(entry => new BackshopFieldHistoryEntry(
                entry.Id, entry.Minutes, entry.Notes, entry.EntryKind, Utc(entry.OccurredAtUtc),
                entry.Photos.Select(photo => new BackshopFieldPhoto(
                    photo.Id, photo.Url, photo.ThumbnailUrl, photo.Caption, photo.IsBefore, photo.IsAfter)).ToList())).ToList()));
    }

    /// <summary>
    /// DueAtUtc is the only timestamp here that may be missing, so it goes through OptionalUtc
    /// while the other fields copy across as they are.
    /// </summary>
    static BackshopFieldWorkItem WorkItem(Contracts.CloudBackshopWorkItem row) => new(
        row.Id, row.PublicId, row.Title, row.Description, row.Status,
        row.ProjectName, row.AssetName, row.LocationName,
        OptionalUtc(row.DueAtUtc), row.EffortEstimateMinutes, row.MaterialReadiness);

    /// <summary>
    /// The four listed codes are matched exactly, and a null or unlisted reason falls to the last
    /// arm, so the caller gets a described message. In every case the value is default(T).
    /// </summary>
    static BackshopFieldReadResult<T> Failed<T>(string operation, string? reason) =>
        reason switch
        {
            "auth_required" or "account_disconnected" or "account_unpaired" or "catalog_unavailable"
                => new(default, SignedOut: true),
            _ => new(default, false, NativeCatalogFailure.Describe(operation, reason)),
        };

    /// <summary>
    /// RoundtripKind honours an offset or Z suffix; for example, text carrying +02:00 comes out two
    /// hours earlier in UTC. A null provider means current-culture parsing, and malformed text
    /// throws out of the read.
    /// </summary>
    static DateTime Utc(string value) =>
        DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind).UtcDateTime;

    /// <summary>
    /// Only null skips parsing; an empty string still reaches Parse.
    /// </summary>
    static DateTime? OptionalUtc(string? value) => value is null ? null : Utc(value);
}
