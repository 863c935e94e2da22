/*
 * Lists an organization's layouts for a library screen, opens a chosen layout and refreshes the
 * open one, all through a single account client. Listing reads the organization files snapshot,
 * then asks the cloud for its listing when the client also implements the acquisition interface,
 * and falls back to the local rows otherwise. Opening and refreshing both run a cloud delivery: a
 * request, then a poll every 400 ms until it stops running. They then re-read the files snapshot,
 * since the delivery may change it, and select the layout on the mount when needed. Each cloud
 * call is followed by a drain whose failures are swallowed, and progress sentences go out through
 * the Progress event.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Navigation;

/// <summary>
/// The Layout Library's view of the Organization: lists the cloud's published Layouts
/// (or the local store when the cloud cannot answer), opens a chosen Layout after
/// bringing it current, and refreshes the open Layout from the website.
/// </summary>
public sealed class NativeLayoutCatalog
    : ILayoutCatalog, IEngineScopeCommitter, ILayoutRefresher
{
    /// <summary>
    /// Source note for a Layout this device already holds.
    /// </summary>
    private const string OnThisComputer = "On this computer";

    /// <summary>
    /// Source note for a Layout that only the cloud holds.
    /// </summary>
    private const string InTheCloud = "In the cloud: choose to download";

    /// <summary>
    /// Wait between acquisition polls in BringCurrentAsync; each wait is preceded by one progress
    /// report, so a delivery running for two seconds reports about five times.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Serves files, organization and layout selection; it is also tested for
    /// IOrganizationAcquisitionClient, and without that interface listings fall back to local rows
    /// and deliveries are refused with "cloud_layouts_unsupported".
    /// </summary>
    private readonly IUserAccountClient _account;

    public NativeLayoutCatalog(IUserAccountClient account) => _account = account;

    /// <summary>
    /// Operator sentences describing what the catalog is doing and how it ended.
    /// </summary>
    public event EventHandler<string>? Progress;

    /// <summary>
    /// The Layout Library's rows: the cloud's listing, or the local store when the
    /// cloud listing is unavailable.
    /// </summary>
    public async Task<IReadOnlyList<LayoutListItem>> GetLayoutsAsync(CancellationToken cancellationToken = default)
    {
        // The gate throws instead of returning an empty list, so callers must handle
        // UnauthorizedAccessException; a failed files read also escapes from here as
        // InvalidOperationException.
        if (!global::RenvaTor.Runtime.Contracts.UserAccountOperating.OperatesLocally(_account.Current.Snapshot))
            throw new UnauthorizedAccessException("Sign in to see your organization's layouts.");

        // ConfigureAwait(true) resumes on the captured context, so later Progress raises and the
        // returned list stay on the caller's context.
        var files = await FilesAsync(cancellationToken).ConfigureAwait(true);
        // The snapshot's organization wins over the account's authorized one; with neither, this
        // throws, even for a package operator whose branch below never uses it.
        var organization = files.OrganizationId
            ?? _account.Current.Snapshot.AuthorizedOrganizationId
            ?? throw new UnauthorizedAccessException("Choose an organization on the Account screen first.");

        // A package operator lists the open files only.
        if (global::RenvaTor.Runtime.Contracts.UserAccountOperating.IsPackageOperator(_account.Current.Snapshot))
        {
            // A package operator gets only local rows and no cloud query is made.
            return files.Layouts
                .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(row => new LayoutListItem(row.LayoutId, row.Name, OnThisComputer))
                .ToArray();
        }

        // The device's local name for every Layout it holds.
        var local = files.Layouts.ToDictionary(row => row.LayoutId, row => row.Name);

        // Null means the cloud could not answer: no acquisition interface, a failed result or an
        // exception. The dictionary above throws on duplicate local layout ids.
        var listing = await CloudLayoutsAsync(organization, cancellationToken).ConfigureAwait(true);

        // Cloud unavailable: fall back to the local store.
        if (listing is null)
        {
            return files.Layouts
                .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(row => new LayoutListItem(row.LayoutId, row.Name, OnThisComputer + " (cloud unavailable)"))
                .ToArray();
        }

        // Only cloud rows are listed, so a local layout absent from the cloud listing is hidden. A
        // cloud row with OnThisDevice false is still marked local when its id is in the local
        // dictionary.
        return listing.Value
            .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(row => new LayoutListItem(row.LayoutId, row.Name, row.OnThisDevice || local.ContainsKey(row.LayoutId) ? OnThisComputer : InTheCloud))
            .ToArray();
    }

    /// <summary>
    /// Opens <paramref name="layoutId"/>, bringing it current from the cloud first when
    /// the account can reach an organization.
    /// </summary>
    public async Task<bool> CommitAsync(Guid layoutId, string layoutName, CancellationToken cancellationToken = default)
    {
        // Placeholder used in every sentence when the caller passes no usable name.
        var name = string.IsNullOrWhiteSpace(layoutName) ? "the layout" : layoutName;
        try
        {
            var files = await FilesAsync(cancellationToken).ConfigureAwait(true);
            // Already open needs both selection and a mount; this returns true without checking
            // the cloud.
            if (files.SelectedLayoutId == layoutId && files.MountId.HasValue)
            {
                Report(name + " is already open.");
                return true;
            }

            var organizationId = files.OrganizationId ?? _account.Current.Snapshot.AuthorizedOrganizationId;
            // Short-circuiting skips the delivery for package operators or when no organization is
            // known. `current` is true only when the delivery completed for this layout, and its
            // reason code is discarded.
            var current = !global::RenvaTor.Runtime.Contracts.UserAccountOperating.IsPackageOperator(_account.Current.Snapshot)
                && organizationId is { } organization
                && (await BringCurrentAsync(organization, layoutId, name, cancellationToken).ConfigureAwait(true)).Current;

            // Re-read because a completed delivery may have changed the mount, the rows or the
            // selection.
            files = await FilesAsync(cancellationToken).ConfigureAwait(true);
            // With no mount, selecting the organization again is tried to obtain one; Guid.Empty
            // is skipped. On failure the old snapshot is kept, and the check below then fails.
            if (files.MountId is null
                && !global::RenvaTor.Runtime.Contracts.UserAccountOperating.IsPackageOperator(_account.Current.Snapshot)
                && organizationId is { } selected
                && selected != Guid.Empty)
            {
                var selection = await _account.SelectOrganizationAsync(selected, cancellationToken).ConfigureAwait(true);
                if (selection.Success)
                    files = selection.Files;
            }

            // A mount and a row for the layout are both required; the sentence depends on whether
            // the delivery succeeded.
            if (files.MountId is not { } mountId || files.Layouts.All(row => row.LayoutId != layoutId))
            {
                Report(current
                    ? name + " downloaded, but it is not among the open files yet. Refresh and choose it again."
                    : name + " is not on this computer and could not be downloaded. Check the network and try again.");
                return false;
            }

            // Selection is trusted only when the returned snapshot actually names this layout.
            if (files.SelectedLayoutId != layoutId)
            {
                Report("Opening " + name + "…");
                var opened = await _account.SelectLayoutAsync(mountId, layoutId, cancellationToken).ConfigureAwait(true);
                if (!opened.Success || opened.Files.SelectedLayoutId != layoutId)
                {
                    Report(opened.ErrorMessage ?? name + " could not be opened.");
                    return false;
                }
            }

            // `current` false here means the local copy was opened without a completed delivery.
            Report(current ? name + " is current and open." : name + " is open from the copy on this computer.");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; any other exception, including a failed files read, becomes
            // a report and false.
            throw;
        }
        catch (Exception ex)
        {
            Report(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Refreshes the open Layout from the website and says what happened.
    /// </summary>
    public async Task<LayoutRefreshResult> RefreshAsync(Guid layoutId, string layoutName, CancellationToken cancellationToken = default)
    {
        var name = string.IsNullOrWhiteSpace(layoutName) ? "the layout" : layoutName;
        try
        {
            var files = await FilesAsync(cancellationToken).ConfigureAwait(true);
            // Only the selected layout on a mounted snapshot can be refreshed.
            if (files.SelectedLayoutId != layoutId || files.MountId is null)
            {
                return Finish(new LayoutRefreshResult(LayoutRefreshOutcome.NotRefreshed, name + " is not the open layout. Choose it first, then refresh it from the website.", null));
            }

            if ((files.OrganizationId ?? _account.Current.Snapshot.AuthorizedOrganizationId) is not { } organization)
            {
                return Finish(new LayoutRefreshResult(LayoutRefreshOutcome.NotRefreshed, "Choose an organization on the Account screen first, then refresh the layout.", null));
            }

            Report("Checking the website for changes to " + name + "…");
            var delivery = await BringCurrentAsync(organization, layoutId, name, cancellationToken).ConfigureAwait(true);
            // Failed, refused or wrong-layout deliveries are turned into a sentence chosen from
            // their reason code.
            if (!delivery.Current)
            {
                return Finish(new LayoutRefreshResult(LayoutRefreshOutcome.NotRefreshed, NotRefreshedSentence(name, delivery), delivery.ReasonCode));
            }

            // Re-read for the same reason as in CommitAsync: the delivery may have remounted or
            // deselected.
            files = await FilesAsync(cancellationToken).ConfigureAwait(true);
            if (files.MountId is not { } mountId || files.Layouts.All(row => row.LayoutId != layoutId))
            {
                return Finish(new LayoutRefreshResult(LayoutRefreshOutcome.NotRefreshed, name + " was checked, but it is not among the open files. Choose it again in the Layout Library.", "organization_files_unavailable"));
            }

            // A delivery can leave another layout selected, so this one is selected again and
            // verified.
            if (files.SelectedLayoutId != layoutId)
            {
                var reopened = await _account.SelectLayoutAsync(mountId, layoutId, cancellationToken).ConfigureAwait(true);
                if (!reopened.Success || reopened.Files.SelectedLayoutId != layoutId)
                {
                    return Finish(new LayoutRefreshResult(LayoutRefreshOutcome.NotRefreshed, name + " was refreshed, but it could not be opened again. Choose it again in the Layout Library.", reopened.ErrorMessage ?? "organization_files_unavailable"));
                }
            }

            // Must run before the generic reason-code check below; otherwise a superseded but
            // updated delivery would be reported as not refreshed.
            if (delivery.ReasonCode == "superseded_during_transfer" && delivery.Updated)
            {
                return Finish(new LayoutRefreshResult(LayoutRefreshOutcome.Updated, name + " was updated from the website, but it changed again while downloading, so it is one revision behind. Refresh again to pick up the newest changes.", delivery.ReasonCode));
            }

            // Any other reason code on a completed delivery counts as not refreshed, even when
            // Updated is true.
            if (delivery.ReasonCode != null)
            {
                return Finish(new LayoutRefreshResult(LayoutRefreshOutcome.NotRefreshed, NotRefreshedSentence(name, delivery), delivery.ReasonCode));
            }

            return Finish(delivery.Updated
                ? new LayoutRefreshResult(LayoutRefreshOutcome.Updated, name + " was updated from the website.", null)
                : new LayoutRefreshResult(LayoutRefreshOutcome.UpToDate, name + " is up to date with the website.", null));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The exception message doubles as the reason code of the result.
            return Finish(new LayoutRefreshResult(LayoutRefreshOutcome.NotRefreshed, name + " was not refreshed: the open files could not be read (" + ex.Message + "). The copy on this computer is still open.", ex.Message));
        }
    }

    /// <summary>
    /// Every RefreshAsync outcome goes through here, so subscribers always see the final sentence.
    /// </summary>
    private LayoutRefreshResult Finish(LayoutRefreshResult result)
    {
        Report(result.Message);
        return result;
    }

    /// <summary>
    /// A null or unknown code takes the default branch, which prefers the delivery's operator
    /// message over the account view model's description.
    /// </summary>
    private static string NotRefreshedSentence(string name, Delivery delivery) => delivery.ReasonCode switch
    {
        "organization_session_active" =>
            name + " was not refreshed because a session is running on this computer. End the session, then choose Refresh from website again.",
        "organization_acquisition_busy" or "account_busy" or "auth_account_busy" =>
            name + " was not refreshed because another layout is downloading. Wait for it to finish, then refresh again.",
        "account_request_interrupted" or "cloud_unreachable" or "cloud_unavailable"
            or "organization_acquisition_unavailable" or "organization_acquisition_failed" or "account_outcome_uncertain" =>
            name + " was not refreshed because the website did not answer. The copy on this computer is still open.",
        _ =>
            name + " was not refreshed. " + (delivery.OperatorMessage ?? UserAccountViewModel.DescribeAcquisitionReason(delivery.ReasonCode)) + " The copy on this computer is still open.",
    };

    /// <summary>
    /// Asks the cloud to deliver <paramref name="layoutId"/> and polls the acquisition
    /// until it stops running.
    /// </summary>
    private async Task<Delivery> BringCurrentAsync(Guid organizationId, Guid layoutId, string name, CancellationToken cancellationToken)
    {
        // Cloud delivery needs the account client to also be an acquisition client.
        if (_account is not IOrganizationAcquisitionClient cloud)
            return Delivery.Refused("cloud_layouts_unsupported");

        OrganizationAcquisitionResult result;
        try
        {
            Report("Checking the cloud for " + name + "…");
            result = await cloud.AcquireLayoutAsync(organizationId, layoutId, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Any non-cancellation failure becomes a refusal with
            // "organization_acquisition_unavailable" through Refused(null).
            return Delivery.Refused(null);
        }
        finally
        {
            // Drain runs after every request, including on cancellation or failure, before the
            // exception leaves the method.
            await DrainAsync(cloud).ConfigureAwait(true);
        }

        // The error message is used as the reason code; a null message becomes
        // "organization_acquisition_unavailable".
        if (!result.Success)
            return Delivery.Refused(result.ErrorMessage);

        var acquisition = result.Acquisition;
        // Report, wait, observe again; cancellation during Task.Delay throws out of the method.
        while (acquisition.IsRunning)
        {
            Report(Describe(acquisition, name));
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(true);

            try
            {
                result = await cloud.ObserveAcquisitionAsync(cancellationToken).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return Delivery.Refused(null);
            }
            finally
            {
                await DrainAsync(cloud).ConfigureAwait(true);
            }

            if (!result.Success)
                return Delivery.Refused(result.ErrorMessage);

            acquisition = result.Acquisition;
        }

        // A completed acquisition for another layout is a failure, carrying its own reason code or
        // "organization_acquisition_failed".
        return acquisition.Stage == OrganizationAcquisitionStage.Completed && acquisition.LayoutId == layoutId
            ? new Delivery(true, acquisition.PackageUpdated, acquisition.ReasonCode, acquisition.OperatorMessage)
            : new Delivery(false, false, acquisition.ReasonCode ?? "organization_acquisition_failed", acquisition.OperatorMessage);
    }

    /// <summary>
    /// The cloud's listing of <paramref name="organizationId"/>'s Layouts, or
    /// <see langword="null"/> when it cannot answer.
    /// </summary>
    private async Task<ImmutableArray<CloudLayoutSummary>?> CloudLayoutsAsync(
        Guid organizationId, CancellationToken cancellationToken)
    {
        if (_account is not IOrganizationAcquisitionClient cloud)
            return null;

        try
        {
            var result = await cloud.RefreshCloudLayoutsAsync(organizationId, cancellationToken).ConfigureAwait(true);
            // Any failed result gives null, which the caller treats as cloud unavailable.
            return result.Success ? result.Acquisition.Layouts : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            await DrainAsync(cloud).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Turns a failed read into InvalidOperationException. GetLayoutsAsync lets it escape, while
    /// CommitAsync and RefreshAsync catch it.
    /// </summary>
    private async Task<OrganizationFilesSnapshot> FilesAsync(CancellationToken cancellationToken)
    {
        var result = await _account.GetOrganizationFilesAsync(cancellationToken).ConfigureAwait(true);
        return result.Success
            ? result.Files
            : throw new InvalidOperationException(result.ErrorMessage ?? "The open files could not be read.");
    }

    /// <summary>
    /// Drain errors are swallowed so cleanup never replaces the outcome of the call it follows.
    /// </summary>
    private static async Task DrainAsync(IOrganizationAcquisitionClient cloud)
    {
        try
        {
            await cloud.DrainAcquisitionAsync().ConfigureAwait(true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Megabytes here are 1048576 bytes: 5242880 of 10485760 bytes reads "5.0 of 10.0 MB". With
    /// TotalBytes 0 or less, the plain download sentence is used.
    /// </summary>
    private static string Describe(OrganizationAcquisitionSnapshot acquisition, string name) => acquisition.Stage switch
    {
        OrganizationAcquisitionStage.Downloading when acquisition.TotalBytes > 0 =>
            $"Downloading {name}: {acquisition.TransferredBytes / 1048576.0:0.0} of {acquisition.TotalBytes / 1048576.0:0.0} MB…",
        OrganizationAcquisitionStage.Downloading => "Downloading " + name + "…",
        OrganizationAcquisitionStage.Verifying => "Verifying " + name + "…",
        OrganizationAcquisitionStage.Opening => "Opening " + name + "…",
        _ => acquisition.OperatorMessage ?? "Preparing " + name + "…",
    };

    /// <summary>
    /// With no subscribers this does nothing.
    /// </summary>
    private void Report(string sentence) => Progress?.Invoke(this, sentence);

    /// <summary>
    /// Current means a completed delivery for the requested layout; Updated means the package
    /// changed.
    /// </summary>
    private sealed record Delivery(bool Current, bool Updated, string? ReasonCode, string? OperatorMessage)
    {
        /// <summary>
        /// A missing reason becomes "organization_acquisition_unavailable", so callers always see a
        /// code.
        /// </summary>
        internal static Delivery Refused(string? reason) =>
            new(false, false, reason ?? "organization_acquisition_unavailable", null);
    }
}
