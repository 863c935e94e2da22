/*
 * Builds the account view model from an account client plus optional pickers and services, keeps
 * the account it shows in step with that client, and closes it. The constructor stores its
 * dependencies, initializes each command group and subscribes to client.Changed last. Each Changed
 * event is posted to the UI thread: ApplyCurrent takes the client's current observation and clears
 * every cached read when the runtime instance or signed-in user differs. NotifyState then
 * re-announces all public properties, and BeginLandingRead starts the landing reads if they are
 * due. DisposeAsync marks the view as stopping, unsubscribes, cancels the shared token and awaits
 * the acquisition poll.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics.Metrics;
using System.Reflection;
using Avalonia.Threading;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Navigation;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The lifetime of the account surface: its construction from the head's account client and
/// pickers, the refresh of the account it mirrors, and its close.
/// </summary>
public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
{
    private const string UndescribedOrganizationsReason =
        "Your organizations could not be read. Retry; if this repeats, report this message.";
    private const string UndescribedFilesReason =
        "The organization files could not be read. Retry; if this repeats, report this message.";
    private const string WebsiteLayoutsPath = "/app/layouts";
    private static readonly TimeSpan PollPeriod = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan AcquisitionPollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The meter and counters are static, so their counts accumulate across every instance of this
    /// view model.
    /// </summary>
    private static readonly Meter AnnouncementMeter = new("NorraTia.App.UserAccount");
    private static readonly Counter<long> Announced = AnnouncementMeter.CreateCounter<long>("account.notifications.announced");
    private static readonly Counter<long> Unchanged = AnnouncementMeter.CreateCounter<long>("account.notifications.unchanged");
    /// <summary>
    /// These caches are static and shared by all instances, which is why they are concurrent
    /// dictionaries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AnnouncedMember?> AnnouncedMembers = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<(Type, Type), bool> WritableFrom = new();
    private static readonly ConcurrentDictionary<Type, bool> ValueSemanticTypes = new();
    /// <summary>
    /// Computed once per process on first use; indexers are left out, so only plain public instance
    /// properties are announced by name.
    /// </summary>
    private static readonly Lazy<string[]> PublicPropertyNames = new(() => typeof(UserAccountViewModel)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.GetIndexParameters().Length == 0)
        .Select(property => property.Name).ToArray());

    private readonly object announcementGate = new();
    private readonly Dictionary<string, Announcement> announcements = new(StringComparer.Ordinal);
    private readonly Dictionary<Type, long> itemsAnnounced = new();
    /// <summary>
    /// Collections are tracked by reference identity, so two distinct collections that compare
    /// equal are still followed separately.
    /// </summary>
    private readonly HashSet<INotifyCollectionChanged> followedCollections = new(ReferenceEqualityComparer.Instance);
    private long announcementSequence;
    private long untypedItemsAnnounced;
    private readonly TimeProvider pollClock = TimeProvider.System;
    private readonly NativeTrackPowerControl? trackPowerControl;
    private readonly Func<bool>? isPlanCurrent;

    public UserAccountViewModel(
        IUserAccountClient client,
        string deviceName,
        Func<CancellationToken, Task<string?>>? pickFileAsync = null,
        bool presenceByHover = false,
        Func<string, CancellationToken, Task<string?>>? pickPaperworkPdfAsync = null,
        NativeTrackPowerControl? trackPower = null,
        TrainMovementNavigator? movements = null,
        Action? playSound = null,
        Func<string, CancellationToken, Task<string?>>? pickUploadFileAsync = null,
        IExternalLinkLauncher? links = null,
        Func<bool>? isPlanCurrent = null,
        Func<bool>? landsOnDrive = null)
    {
        // Both checks run before anything is stored, so a rejected call leaves no subscription
        // behind.
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceName);
        this.client = client;
        this.deviceName = deviceName;
        openFilePicker = pickFileAsync;
        this.presenceByHover = presenceByHover;
        savePdfPicker = pickPaperworkPdfAsync;
        trackPowerControl = trackPower;
        tryOnLayout = playSound;
        saveUploadPicker = pickUploadFileAsync;
        webLinks = links;
        this.isPlanCurrent = isPlanCurrent;
        this.landsOnDrive = landsOnDrive;
        // The first observation is taken directly rather than through ApplyCurrent, since there is
        // no earlier account to clear.
        observation = client.Current;
        InitializeFilesCommands();
        InitializeControlCommands();
        InitializeHardwareCommands();
        InitializeFreightCommands();
        InitializeIndustryCommands();
        InitializeOperationsCommands();
        InitializeStartupViewCommands();
        InitializeWorkCommands();
        InitializeDispatchCommands();
        InitializeFormationCommands();
        InitializeHostedTurnoutCommands();
        InitializeAcquisitionCommands();
        InitializePackageDoorCommands();
        InitializeReturnPackageCommands();
        InitializeFirstRunCommands();
        InitializeDemoRailroadCommands();
        InitializeRunGuideCommands();
        // A default navigator is created when the caller supplies none.
        InitializeTrainMovement(movements ?? new TrainMovementNavigator());
        // Subscribing after every command group is initialized means the commands exist before any
        // Changed handler runs NotifyState.
        client.Changed += OnClientChanged;
    }

    /// <summary>The account the backend reports now.</summary>
    private UserAccountObservation ReadCurrent() => client.Current;

    /// <summary>
    /// Takes the backend's current account as the one shown. A change of backend instance or of
    /// signed-in user drops what was read under the old one, so nothing read for one account is
    /// ever shown or acted on for another.
    /// </summary>
    private void ApplyCurrent()
    {
        UserAccountObservation current = ReadCurrent();
        // Any differing runtime instance, user id or authorized organization counts as a new
        // account; for example, the same user switching organization clears everything below.
        if (current.RuntimeInstanceId != observation.RuntimeInstanceId || !SameSignedInFilesUser(observation, current))
        {
            files = OrganizationFilesSnapshot.Empty;
            // The version is incremented rather than reset, so it never matches a value recorded
            // under the previous account.
            filesIdentityVersion++;
            filesLoaded = false;
            filesError = null;
            organizations = [];
            organizationsError = null;
            // Clearing this lets BeginLandingRead read the organizations and files again for the
            // new account.
            landingRead = false;
            acquisition = OrganizationAcquisitionSnapshot.Empty;
            acquisitionLoaded = false;
            acquisitionError = null;
            physicalStartup = null;
            physicalStartupHost = null;
            physicalStartupObserved = false;
            physicalControl = null;
            physicalControlHost = null;
            controlObserved = false;
            physicalDispatch = null;
            physicalDispatchHost = null;
            dispatchObserved = false;
            physicalSchedule = null;
            physicalScheduleHost = null;
            physicalScheduleObserved = false;
            physicalOperations = null;
            physicalOperationsHost = null;
            physicalOperationsObserved = false;
            hardwareConnections = null;
            hardwareRuntime = null;
            // The shown feedback page belongs to the former runtime too.
            HardwareLayoutInspection?.Clear();
        }
        // The observation is replaced in both cases, so a change for the same account still takes
        // effect without losing cached reads.
        observation = current;
    }

    /// <summary>The same backend instance and the same signed-in user in the same organization.</summary>
    private static bool SameSignedInFilesUser(UserAccountObservation requested, UserAccountObservation current) =>
        requested.RuntimeInstanceId == current.RuntimeInstanceId
        && requested.Snapshot.UserId == current.Snapshot.UserId
        && requested.Snapshot.AuthorizedOrganizationId == current.Snapshot.AuthorizedOrganizationId;

    private void OnClientChanged(object? sender, EventArgs args)
    {
        // Checked here so that nothing is posted once disposal has begun.
        if (IsStopping)
        {
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            // Checked again because disposal can start between the post and its run on the UI
            // thread.
            if (IsStopping)
            {
                return;
            }
            // ApplyCurrent runs first so that NotifyState announces the new account and
            // BeginLandingRead judges CanReadLanding against it.
            ApplyCurrent();
            NotifyState();
            BeginLandingRead();
        });
    }

    /// <summary>
    /// Announces every public property. The announcement filter of OnPropertyChanged lets through
    /// only those whose value differs from what was last shown, and the commands re-read whether
    /// they can run.
    /// </summary>
    private void NotifyState()
    {
        if (IsStopping)
        {
            return;
        }
        // The group notifiers run before the general pass over public properties.
        NotifyFilesState();
        NotifyAcquisitionState();
        NotifyReturnPackage();
        NotifyFirstRun();
        NotifyRunGuide();
        foreach (string name in PublicPropertyNames.Value)
        {
            // Every name is raised; the filter in OnPropertyChanged drops those whose value has
            // not changed.
            OnPropertyChanged(name);
        }
    }

    /// <summary>Stops every request of this view and leaves the account client's events.</summary>
    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, so unsubscribing and cancelling happen once.
        if (stopping)
        {
            return;
        }
        stopping = true;
        // The handler is removed before cancelling, so no new Changed events are posted during
        // shutdown.
        client.Changed -= OnClientChanged;
        stop.Cancel();
        try
        {
            // Cancellation of the poll is expected here and swallowed; any other exception reaches
            // the caller, and ConfigureAwait(false) lets the rest run off the UI thread.
            await acquisitionPollingTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
