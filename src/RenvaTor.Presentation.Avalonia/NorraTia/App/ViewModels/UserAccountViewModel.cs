/*
 * Turns account and organization reason codes into user-facing text, filters property-change
 * notifications against snapshots of what was last announced, runs the first-run landing flow
 * after sign-in and drives the demo railroad offer. The notification filter keeps its state under
 * announcementGate: a map of snapshots per member name, a sequence number that grows with each
 * announcement, and the sequence at which each collection item type, or untyped items, last
 * changed. The first-run flow probes hardware connections for the selected layout once, then
 * either raises Completed or shows the simulated try-it offer. Its state is spread across several
 * flags, and NotifyFirstRun republishes every property and command that depends on them.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
{
    private static string FriendlyReason(string reason)
    {
        // A non-null answer from PackageDoorProtocol.Words wins, and only a null answer falls
        // through to the switch. Codes that map to an empty string give no text, and any code not
        // listed gets the generic status message. For example, "auth_refresh_uncertain" asks the
        // user to sign in again.
        return PackageDoorProtocol.Words(reason) ?? reason switch
        {
            null or "account_cloud_not_configured" or "account_disconnected"
                or "account_restoring" or "auth_not_restored" or "auth_prior_session_revocation_unconfirmed"
                or "auth_remote_logout_pending" => "",
            "hardware_runtime_release_incomplete" => "Hardware could not be released. Open " +
                "hardware connections and retry Disconnect all before changing your account.",
            "auth_mfa_required" =>
                "This account requires multi-factor authentication. This sign-in method cannot complete it yet.",
            "auth_login_request_invalid" or "account_login_request_invalid" or "auth_login_rejected" =>
                "The sign-in was not accepted. Check your email and password.",
            "auth_rate_limited" => "The cloud service is limiting account requests. Please try again later.",
            "auth_access_rejected" or "auth_refresh_rejected" =>
                "Your saved sign-in was not accepted. Sign in again to reconnect your account.",
            "auth_session_revoked" =>
                "Your saved sign-in was revoked. Sign in again to reconnect your account.",
            "auth_refresh_invalid_response" or "auth_refresh_uncertain" =>
                "Your saved sign-in could not be confirmed. Sign in again to reconnect your account.",
            "auth_access_expired" =>
                "Your sign-in is being renewed with the cloud service. If this message stays, sign in again.",
            "auth_organization_switch_uncertain" =>
                "The organization change could not be confirmed. Sign in again to recover your account.",
            "auth_organization_switch_unsupported" =>
                "This cloud service does not support organization switching yet. Your current sign-in is retained.",
            "auth_organization_switch_unavailable" =>
                "The cloud service could not be reached to change organization. Your current sign-in is retained. Try again in a moment.",
            "auth_renewal_not_required" => "",
            "auth_organization_not_permitted" =>
                "Your account does not have access to that organization. Your current sign-in is retained.",
            "auth_organization_request_invalid" =>
                "The organization request was not accepted. Check the selected organization.",
            "auth_login_uncertain" =>
                "The sign-in result could not be confirmed. Check your account before trying again.",
            "auth_login_revocation_unconfirmed" =>
                "The sign-in could not be saved, and cloud sign-out could not be confirmed.",
            "auth_credential_save_failed" or "account_storage_unavailable" or
            "auth_credentials_unavailable" =>
                "Your sign-in could not be saved securely on this device. Check your user profile access and try again.",
            "account_busy" or "auth_account_busy" or "account_request_busy" =>
                "An account request is already running. Please wait for it to finish.",
            "account_unavailable" or "auth_cloud_unavailable" or "account_request_failed" =>
                "The account service could not be reached. Your account status has not been confirmed.",
            "account_outcome_uncertain" =>
                "The account request could not be confirmed. Check the current status before trying again.",
            "account_unpaired" => "The desktop connection to the backend has not been authorized.",
            "account_request_interrupted" =>
                "The account request was interrupted. Check the current status before trying again.",
            "auth_organization_switch_pending" or "auth_refresh_pending" or "auth_signout_pending" =>
                "Your account change is being saved.",
            "auth_organization_cleanup_failed" =>
                "The organization credentials were saved, but the account connection needs to be restored.",
            _ => "Your account status could not be confirmed. Check the connection and try again."
        };
    }

    /// <summary>
    /// Public entry point for the organizations mapping, which is worded separately from account
    /// reasons.
    /// </summary>
    public static string DescribeOrganizationsReason(string reason)
        => FriendlyOrganizationsReason(reason);

    /// <summary>
    /// Unlike FriendlyReason, this gives "account_disconnected" and "account_cloud_not_configured"
    /// real text rather than an empty string. Unknown codes fall back to
    /// UndescribedOrganizationsReason.
    /// </summary>
    private static string FriendlyOrganizationsReason(string reason)
    {
        return reason switch
        {
            null => "",
            "auth_organizations_unsupported" =>
                "This cloud service cannot provide your organizations yet. You can retry when it is available.",
            "auth_organizations_invalid_response" =>
                "The cloud service's answer could not be read, so no organizations are shown. Retry; if this repeats, RenvaTor needs an update.",
            "auth_organizations_unavailable" or "account_unavailable" =>
                "Your organizations could not be read from the cloud service. Check the connection and retry.",
            "auth_account_changed" => "Your account changed. Refresh to see its organizations.",
            "auth_rate_limited" => "The cloud service is limiting requests. Please retry later.",
            "auth_access_rejected" or "auth_required" => "Sign in again to see your organizations.",
            "account_busy" or "auth_account_busy" => "Wait for the account request to finish, then retry.",
            "account_unpaired" => "Reconnect to the local backend, then retry.",
            "account_disconnected" =>
                "The local backend is not connected. Wait for it to come back, then retry.",
            "account_cloud_not_configured" =>
                "No cloud service is configured for this installation, so it has no organizations to list.",
            "account_stopping" => "RenvaTor is shutting down, so your organizations were not read.",
            "account_storage_unavailable" =>
                "This device's private storage could not be used. Check the data folder's permissions, then retry.",
            "account_payload_invalid" =>
                "The backend's answer could not be read. Retry to see your organizations.",
            "account_cleanup_failed" =>
                "The request finished but could not be fully cleaned up. Retry to see your organizations.",
            "account_view_closed" => "The account screen closed before your organizations were read.",
            "account_action_unavailable" =>
                "That action is not available right now. Retry once the account is idle.",
            "account_outcome_uncertain" =>
                "The result could not be confirmed. Retry to see your organizations.",
            "account_request_interrupted" => "The request was interrupted. Retry to see your organizations.",
            _ => UndescribedOrganizationsReason
        };
    }

    /// <summary>
    /// A suppressed notification never reaches the base class, so listeners do not see it. Every
    /// call is counted in either Unchanged or Announced.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs args)
    {
        if (!ShouldAnnounce(args.PropertyName))
        {
            Unchanged.Add(1);
            return;
        }

        Announced.Add(1);
        base.OnPropertyChanged(args);
    }

    /// <summary>
    /// Whether a notification announces a change. A notification naming nothing resets what was
    /// shown; a known member whose value matches its last announced snapshot, and whose collection
    /// items were not announced since, is skipped.
    /// </summary>
    private bool ShouldAnnounce(string? name)
    {
        // An empty name means every property may have changed. All snapshots are dropped so the
        // next per-member notification announces. Setting untypedItemsAnnounced to the new
        // sequence marks every older snapshot as stale for untyped items.
        if (string.IsNullOrEmpty(name))
        {
            lock (announcementGate)
            {
                announcements.Clear();
                announcementSequence++;
                untypedItemsAnnounced = announcementSequence;
            }
            return true;
        }
        Announcement? shown;
        // The snapshot is read under the gate, but the getter below runs with the gate released.
        lock (announcementGate)
        {
            announcements.TryGetValue(name, out shown);
        }
        // A member already in a snapshot is reused without a new lookup. A name For cannot resolve
        // is always announced and only advances the sequence.
        AnnouncedMember? member = shown?.Member ?? AnnouncedMember.For(name);
        if (member is null)
        {
            lock (announcementGate)
            {
                announcementSequence++;
            }
            return true;
        }
        object? value;
        try
        {
            // A getter that throws removes the snapshot and counts as an announcement, so the next
            // read starts fresh.
            value = member.Property.GetValue(this);
        }
        catch
        {
            lock (announcementGate)
            {
                announcements.Remove(name);
                Raised(member);
            }
            return true;
        }
        lock (announcementGate)
        {
            // Following happens before the comparison, so a collection is subscribed the first
            // time it is seen, even if this notification is skipped.
            Follow(member, value);
            // A skip needs three things: a snapshot exists, it matches the value, and either the
            // member has no WritableType or no compatible item type was announced after the
            // snapshot was last considered. For example, a snapshot considered at sequence 5 with
            // an item type raised at 7 is announced. If nothing was raised, Considered moves up to
            // the current sequence, so later checks only look at newer item changes.
            if (shown is not null && shown.Matches(value)
                && (member.WritableType is null || !ItemsAnnouncedSince(member.WritableType, shown.Considered)))
            {
                shown.Considered = announcementSequence;
                return false;
            }
            Raised(member);
            // The snapshot is taken after Raised has advanced the sequence, so it is stamped with
            // this announcement's own number.
            announcements[name] = Announcement.Snapshot(member, value, announcementSequence);
            return true;
        }
    }

    /// <summary>
    /// Every caller holds announcementGate. Each call advances the sequence and stamps it on the
    /// member's item type, or on the untyped marker if the member has untyped items.
    /// </summary>
    private void Raised(AnnouncedMember member)
    {
        announcementSequence++;
        if (member.ItemType is { } itemType)
        {
            itemsAnnounced[itemType] = announcementSequence;
            return;
        }
        if (member.UntypedItems)
        {
            untypedItemsAnnounced = announcementSequence;
        }
    }

    // Content changes of a followed collection count as announcements of its item type.
    private void Follow(AnnouncedMember member, object? value)
    {
        // Only collection values of members that track an item type or untyped items are followed.
        // Because followedCollections.Add reports whether the collection was new, each collection
        // is subscribed at most once.
        if (value is not INotifyCollectionChanged collection
            || (member.ItemType is null && !member.UntypedItems)
            || !followedCollections.Add(collection))
        {
            return;
        }
        // Any change to the collection's contents counts as an announcement for its member, so
        // snapshots of other members that share the item type become stale.
        collection.CollectionChanged += (_, _) =>
        {
            lock (announcementGate)
            {
                Raised(member);
            }
        };
    }

    private static void ReplaceRowsWhenChanged<T>(ObservableCollection<T> target, IEnumerable<T> rows)
    {
        // The rows are materialized once so the comparison and the copy see the same items.
        IReadOnlyList<T> list = rows as IReadOnlyList<T> ?? rows.ToArray();
        // Equal sequences leave the target alone and raise no events. For [a,b] replaced by [a,c],
        // the target raises a reset and then two adds.
        if (target.SequenceEqual(list))
        {
            return;
        }
        target.Clear();
        foreach (T row in list)
        {
            target.Add(row);
        }
    }

    private bool ItemsAnnouncedSince(Type writable, long considered)
    {
        // Any untyped item change after the snapshot makes every typed member stale.
        if (untypedItemsAnnounced > considered)
        {
            return true;
        }
        foreach ((Type itemType, long sequence) in itemsAnnounced)
        {
            // An item type counts when the member's writable type is assignable from it. Each
            // pair's answer is cached in WritableFrom.
            if (sequence > considered
                && WritableFrom.GetOrAdd((writable, itemType), static pair => pair.Item1.IsAssignableFrom(pair.Item2)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The same reference counts as unchanged only for null, strings, INotifyPropertyChanged
    /// objects and value-semantic types. A plain mutable object may have changed in place, so it is
    /// reported as different.
    /// </summary>
    private static bool SameItem(object? previous, object? current)
    {
        if (ReferenceEquals(previous, current))
        {
            return previous is null or string or INotifyPropertyChanged || ValueSemantic(previous.GetType());
        }
        if (previous is null || current is null)
        {
            return false;
        }
        // Different references match only if they have the same runtime type, that type compares
        // by value, and Equals agrees. For example, two boxed ints of 3 match, but two separate
        // instances of a class without an Equals override do not.
        Type type = current.GetType();
        if (previous.GetType() != type)
        {
            return false;
        }
        return (current is string || type.IsPrimitive || type.IsEnum || ValueSemantic(type)) && previous.Equals(current);
    }

    /// <summary>
    /// The answer is cached per type in ValueSemanticTypes.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2070", Justification = "Only asks whether the runtime type declares Equals or a record clone; a trimmed answer announces, as before.")]
    private static bool ValueSemantic(Type type)
        => ValueSemanticTypes.GetOrAdd(
            type,
            static candidate =>
            {
                // Value types, change-notifying objects and record classes, which are found by
                // their public <Clone>$ method, are all treated as comparing by value.
                if (candidate.IsValueType
                    || typeof(INotifyPropertyChanged).IsAssignableFrom(candidate)
                    || candidate.GetMethod("<Clone>$", BindingFlags.Instance | BindingFlags.Public) is not null)
                {
                    return true;
                }
                // Otherwise, the type counts only if its public Equals(object) is declared
                // anywhere below object, including by a base class.
                MethodInfo? equals = candidate.GetMethod("Equals", BindingFlags.Instance | BindingFlags.Public, new[] { typeof(object) });
                return equals is not null && equals.DeclaringType != typeof(object);
            });

    /// <summary>
    /// Both values null counts as the same. Otherwise, both must be non-null and serialize to
    /// identical UTF-8 JSON with AccountProtocol.Json.
    /// </summary>
    private static bool SameAnswer<T>(T? shown, T? answer) where T : class
        => ReferenceEquals(shown, answer)
            || (shown is not null && answer is not null
                && JsonSerializer.SerializeToUtf8Bytes(shown, AccountProtocol.Json).AsSpan()
                    .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(answer, AccountProtocol.Json)));

    /// <summary>
    /// The previous poll's failure or cancellation is swallowed, so begin always runs once the poll
    /// has settled. Exceptions thrown by begin still propagate.
    /// </summary>
    private static async Task<T> AfterPollAsync<T>(Task poll, Func<Task<T>> begin)
    {
        try
        {
            await poll.ConfigureAwait(false);
        }
        catch
        {
        }
        return await begin().ConfigureAwait(false);
    }

    /// <summary>
    /// The delay is timed by pollClock and ends with a cancellation when stop is cancelled.
    /// </summary>
    private Task WaitForNextPollAsync()
        => Task.Delay(PollPeriod, pollClock, stop.Token);

    /// <summary>
    /// With no landsOnDrive delegate, this is false.
    /// </summary>
    private bool LandsOnDrive => landsOnDrive?.Invoke() ?? false;

    public IRelayCommand TryOnLayoutCommand { get; private set; }

    public IRelayCommand SetUpHardwareCommand { get; private set; }

    public IRelayCommand ContinueToMenuCommand { get; private set; }

    public IAsyncRelayCommand OpenWebsiteLayoutsCommand { get; private set; }

    /// <summary>
    /// With a snapshot loaded, this is true when every row is an open slot, including when the list
    /// is empty. Before any snapshot exists, it falls back to firstRunOffered.
    /// </summary>
    private bool LayoutHasNoConnection
        => hardwareConnections is { } snapshot
            ? !snapshot.Connections.Any(row => !IsOpenHardwareSlot(row))
            : firstRunOffered;

    /// <summary>
    /// The offer needs a try callback, no landing on Drive, a signed-in user, an open layout, no
    /// first-run check still running, and the Summary or Setup page.
    /// </summary>
    public bool ShowTryItOffer
        => tryOnLayout is not null && !LandsOnDrive && IsSignedIn && HasOpenLayout && !firstRunLanding
            && (CurrentPage is AccountPage.Summary or AccountPage.Setup)
            && LayoutHasNoConnection;

    public bool ShowSummaryPrimary => !ShowTryItOffer;

    public bool IsCheckingFirstRun => firstRunLanding && IsSignedIn && IsSummaryPage;

    /// <summary>
    /// The menu choice needs the try-it offer to be visible as well, so it disappears whenever the
    /// offer does.
    /// </summary>
    public bool ShowContinueToMenu => firstRunOffered && IsSummaryPage && ShowTryItOffer;

    public string TryItOfferText
        => "Run a simulated train on " + OpenLayoutName + " now. No hardware is needed: RenvaTor starts an Arcade simulation, puts a train on the track and selects it on Drive a train. Your next click, Apply throttle, moves it.";

    public string TryItHardwareText
        => "Running real trains? Set up your command station connection instead. You can try the simulation first and set up hardware later from Layout setup.";

    public string NoLayoutsHelp
        => "Create a layout, or import one from TrainController, on the website at " + WebsiteLayoutsAddress + ". Then choose Refresh cloud layouts here.";

    /// <summary>
    /// Only the scheme, host and any non-default port of the cloud origin are kept. Without an
    /// origin, the fixed default site is used.
    /// </summary>
    public string WebsiteLayoutsAddress
        => (observation.CloudOrigin?.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped)
            ?? "https://www.norratia.com") + WebsiteLayoutsPath;

    public bool CanOpenWebsiteLayouts => webLinks is not null;

    private string OpenLayoutName
    {
        get
        {
            // A name is used only while mounted files are shown and the selected layout's name is
            // non-empty.
            if (ShowMountedFiles
                && files.SelectedLayoutId is Guid selected
                && files.Layouts.FirstOrDefault(row => row.LayoutId == selected)?.Name is { Length: > 0 } name)
            {
                return name;
            }
            return "this layout";
        }
    }

    private void InitializeFirstRunCommands()
    {
        TryOnLayoutCommand = new RelayCommand(
            () =>
            {
                // The offer is checked again because CanExecute may be stale. Clearing
                // firstRunOffered also hides the continue-to-menu choice.
                if (!ShowTryItOffer)
                {
                    return;
                }
                firstRunOffered = false;
                tryOnLayout?.Invoke();
            },
            () => ShowTryItOffer && !IsBusy);
        SetUpHardwareCommand = new RelayCommand(
            () =>
            {
                // Opens Setup with the hardware connections section expanded.
                ShowPage(AccountPage.Setup, true);
                IsHardwareConnectionsExpanded = true;
            },
            () => IsSignedIn && HasOpenLayout);
        ContinueToMenuCommand = new RelayCommand(
            () =>
            {
                // Ends the offer, republishes first-run state and then raises Completed.
                if (!ShowContinueToMenu)
                {
                    return;
                }
                firstRunOffered = false;
                NotifyFirstRun();
                Completed?.Invoke(this, EventArgs.Empty);
            },
            () => ShowContinueToMenu);
        // Without webLinks, the command completes at once and CanExecute stays false.
        OpenWebsiteLayoutsCommand = new AsyncRelayCommand(
            () => webLinks?.OpenAppPathAsync(WebsiteLayoutsAddress) ?? Task.CompletedTask,
            () => CanOpenWebsiteLayouts);
    }

    /// <summary>
    /// Refuses when there is no try callback or when landing goes to Drive. Otherwise it clears the
    /// probe markers so EvaluateFirstRun probes the selected layout again.
    /// </summary>
    private bool BeginFirstRunLanding()
    {
        if (tryOnLayout is null || LandsOnDrive)
        {
            return false;
        }
        firstRunLanding = true;
        firstRunOffered = false;
        firstRunProbed = null;
        firstRunProbe = null;
        return true;
    }

    private void EvaluateFirstRun()
    {
        // firstRunNotifying stops re-entry while NotifyFirstRun is raising notifications.
        if (tryOnLayout is null || firstRunNotifying || IsStopping)
        {
            return;
        }
        // Signing out ends both the landing and the offer.
        if (!IsSignedIn)
        {
            firstRunLanding = false;
            firstRunOffered = false;
            NotifyFirstRun();
            return;
        }
        // Probes only when nothing about hardware connections is known or in flight and this
        // layout has not been probed. firstRunProbed is set before the probe starts, so repeated
        // evaluations cannot probe the same layout twice.
        if ((firstRunLanding || CurrentPage is AccountPage.Summary or AccountPage.Setup)
            && HasOpenLayout
            && files.SelectedLayoutId is Guid layoutId
            && hardwareConnections is null
            && !hardwareConnectionsBusy
            && hardwareConnectionsOperation is null
            && hardwareConnectionsMessage is null
            && firstRunProbed != layoutId
            && CanReadHardwareConnections)
        {
            firstRunProbed = layoutId;
            Task probe = RefreshHardwareConnectionsCommand.ExecuteAsync(null);
            firstRunProbe = probe;
            // The probe's outcome is re-evaluated on the UI thread, whether it succeeded or
            // failed, unless stopping has begun.
            probe.ContinueWith(
                _ => Dispatcher.UIThread.Post(() =>
                {
                    if (!IsStopping)
                    {
                        EvaluateFirstRun();
                    }
                }),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        if (firstRunLanding && HasOpenLayout)
        {
            // The probe counts only if it finished for the layout that is still selected.
            bool probed = firstRunProbe is { IsCompleted: true } && firstRunProbed == files.SelectedLayoutId;
            // A client without hardware-connection support counts as answered at once.
            bool answered = client is not IHardwareConnectionsClient
                || (hardwareConnections is null && !hardwareConnectionsBusy
                    && (probed || hardwareConnectionsMessage is not null));
            // A real, non-open connection means hardware is already set up. The landing ends, and
            // Completed is posted so it fires after the current notifications.
            if (hardwareConnections is { } snapshot && snapshot.Connections.Any(row => !IsOpenHardwareSlot(row)))
            {
                firstRunLanding = false;
                NotifyFirstRun();
                Dispatcher.UIThread.Post(() =>
                {
                    if (!IsStopping)
                    {
                        Completed?.Invoke(this, EventArgs.Empty);
                    }
                });
                return;
            }
            // Otherwise, the landing ends with the offer once there is a snapshot of only open
            // slots or an answer. Until then, IsCheckingFirstRun stays true.
            if (hardwareConnections is not null || answered)
            {
                firstRunLanding = false;
                firstRunOffered = true;
            }
        }
        NotifyFirstRun();
    }

    private void NotifyFirstRun()
    {
        // The guard is cleared in finally, so a throwing listener cannot leave notifications
        // blocked. The commands are null-checked in case this runs before they are created.
        if (firstRunNotifying)
        {
            return;
        }
        firstRunNotifying = true;
        try
        {
            foreach (string name in new[]
            {
                nameof(ShowTryItOffer), nameof(ShowSummaryPrimary), nameof(IsCheckingFirstRun),
                nameof(ShowContinueToMenu), nameof(TryItOfferText), nameof(NoLayoutsHelp),
                nameof(WebsiteLayoutsAddress), nameof(CanOpenWebsiteLayouts)
            })
            {
                base.OnPropertyChanged(name);
            }
            TryOnLayoutCommand?.NotifyCanExecuteChanged();
            SetUpHardwareCommand?.NotifyCanExecuteChanged();
            ContinueToMenuCommand?.NotifyCanExecuteChanged();
            OpenWebsiteLayoutsCommand?.NotifyCanExecuteChanged();
        }
        finally
        {
            firstRunNotifying = false;
        }
    }

    public IAsyncRelayCommand TryDemoRailroadCommand { get; private set; }

    public IRelayCommand ResetDemoRailroadCommand { get; private set; }

    public IAsyncRelayCommand ConfirmResetDemoRailroadCommand { get; private set; }

    public IRelayCommand CancelResetDemoRailroadCommand { get; private set; }

    /// <summary>
    /// The choice is None unless the client supports the demo railroad, the user is signed in and
    /// acquisition is idle.
    /// </summary>
    private DemoRailroadChoice DemoRailroadChoice
        => client is not IDemoRailroadClient || !IsSignedIn || acquisitionBusy
            ? DemoRailroadChoice.None
            : DemoRailroadOffer.For(acquisition.Layouts, acquisitionLoaded);

    /// <summary>
    /// The offer stays visible while a request is running and no layouts have arrived yet.
    /// </summary>
    public bool ShowDemoRailroadOffer
        => DemoRailroadChoice == DemoRailroadChoice.Try
            || (demoRailroadBusy && acquisition.Layouts.IsEmpty);

    /// <summary>
    /// confirmingDemoReset switches between the choices and the confirmation, so at most one of
    /// them is shown.
    /// </summary>
    public bool ShowDemoRailroadChoices
        => DemoRailroadChoice == DemoRailroadChoice.OpenOrReset && !confirmingDemoReset;

    public bool ShowDemoRailroadResetConfirm
        => confirmingDemoReset && DemoRailroadChoice == DemoRailroadChoice.OpenOrReset;

    /// <summary>
    /// A request needs a non-empty authorized organization and no demo, refresh or acquisition work
    /// in progress.
    /// </summary>
    public bool CanAskForDemoRailroad
        => !demoRailroadBusy && CanRefreshCloudLayouts && !IsAcquiring
            && client is IDemoRailroadClient
            && observation.Snapshot.AuthorizedOrganizationId is Guid organization
            && organization != Guid.Empty;

    public string DemoRailroadOfferText
        => "No layout yet? Try the demo railroad: a small HO loop with a passing siding, a spur, signals and two locomotives, ready to run as a simulation with no hardware. RenvaTor adds it to your organization on the website and opens it here.";

    public string DemoRailroadChoicesText
        => "Your organization has the demo railroad. Open it as it is, or reset it to how it started, with both trains back at their starting positions.";

    public string DemoRailroadResetConfirmText
        => "Reset the demo railroad? The website replaces it with a fresh copy, so any changes made to it are lost. Your other layouts are not touched.";

    public string TryDemoRailroadLabel
        => demoRailroadBusy ? "Adding the demo railroad..." : "Try a demo railroad";

    public bool HasDemoRailroadMessage => IsSignedIn && demoRailroadMessage is not null;

    public string DemoRailroadMessage => demoRailroadMessage ?? "";

    private void InitializeDemoRailroadCommands()
    {
        TryDemoRailroadCommand = new AsyncRelayCommand(
            () => AskForDemoRailroadAsync(false, CancellationToken.None),
            () => CanAskForDemoRailroad);
        // Reset only asks for confirmation; the request itself is sent by
        // ConfirmResetDemoRailroadCommand.
        ResetDemoRailroadCommand = new RelayCommand(
            () =>
            {
                if (!ShowDemoRailroadChoices)
                {
                    return;
                }
                confirmingDemoReset = true;
                NotifyDemoRailroadState();
            },
            () => ShowDemoRailroadChoices && CanAskForDemoRailroad);
        ConfirmResetDemoRailroadCommand = new AsyncRelayCommand(
            async () =>
            {
                // The confirmation closes before the reset request is awaited.
                confirmingDemoReset = false;
                await AskForDemoRailroadAsync(true, CancellationToken.None);
            },
            () => ShowDemoRailroadResetConfirm && CanAskForDemoRailroad);
        CancelResetDemoRailroadCommand = new RelayCommand(
            () =>
            {
                confirmingDemoReset = false;
                NotifyDemoRailroadState();
            },
            () => confirmingDemoReset);
    }
}
