/*
 * Runs the physical-layout requests (startup lifecycle, control, schedules, composition, freight,
 * dispatch, cabs and the other boards), notification triage and the return export for an operator
 * account. Every change follows one pattern: take the owner's account snapshot and refuse it
 * unless it operates locally with an authorized organization, a non-empty user id and, when given,
 * equality with the expected snapshot. The work then runs inside
 * owner.RunOrganizationOperationAsync, finds the running startup, checks its organization, calls
 * the startup and stores the result where the caller reads it afterwards. Most reads skip the
 * account and go straight to FindPhysicalControl. The fields physicalStartup, phonePairing,
 * simulation, organizationFiles, hardwareRuntime and stopping are read or swapped under
 * accountGate, and every await happens after that lock is released.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    private sealed partial class PhysicalControlWork
    {
        /// <summary>
        /// ChangePhysicalControlAsync fills these fields before it hands the work to
        /// RunOrganizationOperationAsync; organization and actor come from the account snapshot it
        /// has already checked.
        /// </summary>
        public RuntimeProcessState state;
        public OperatorAccountOwner owner;
        public PhysicalControlRequest request;
        public Guid organization;
        public string path;
        public Guid actor;
        public CancellationToken cancellation;
        /// <summary>
        /// Written by ExecuteAsync and read by ChangePhysicalControlAsync once the operation ends;
        /// it stays null when ExecuteAsync returns a reason before calling the startup.
        /// </summary>
        public PhysicalControlResult result;

        /// <summary>
        /// Returns null on success or a reason string, which becomes the organization operation's
        /// error; currentAccount is the snapshot the operation admitted.
        /// </summary>
        internal async Task<string> ExecuteAsync(UserAccountSnapshot currentAccount)
        {
            // Compares the live owner snapshot with the admitted one, giving null while they match
            // and "auth_account_changed" once they differ; the claim and report calls receive it
            // so they can recheck between their own steps.
            string? AccountChanged() => owner.Snapshot == currentAccount ? null : "auth_account_changed";

            try
            {
                // Looks up the running startup the request names; a null lookup means that startup
                // is no longer running.
                var startup = state.FindPhysicalControl(request);
                if (startup is null)
                {
                    return "physical_startup_changed";
                }

                // A startup that is running but belongs to another organization than the account's
                // authorized one is refused, not commanded.
                if (startup.Scope.OrganizationId != organization)
                {
                    return "organization_mount_changed";
                }

                // Only the claim-train and report-restricted paths pass the AccountChanged
                // callback into the startup; every other path is a generic command.
                if (path == "/api/v1/organization-files/physical-control/claim-train")
                {
                    result = await startup.ClaimControlAsync(request, actor, AccountChanged, cancellation).ConfigureAwait(false);
                }
                else if (path == "/api/v1/organization-files/physical-control/report-restricted")
                {
                    result = await startup.ReportRestrictedAsync(request, actor, AccountChanged, cancellation).ConfigureAwait(false);
                }
                else
                {
                    // CommandControlAsync takes no AccountChanged callback, so this single check
                    // just before it is the account test for a command path.
                    if (AccountChanged() is { } accountError)
                    {
                        return accountError;
                    }

                    // The trailing positional arguments are passed as they stand;
                    // CommandControlAsync receives the route path so it can pick the command
                    // itself.
                    result = await startup.CommandControlAsync(
                        request,
                        path,
                        actor,
                        cancellation,
                        null,
                        null,
                        false,
                        null,
                        false,
                        null,
                        null,
                        null,
                        null,
                        false,
                        null,
                        true,
                        false).ConfigureAwait(false);
                }

                // A returned control view is narrowed for the actor: ProjectRestrictedObserver
                // runs first and ProjectNotificationRecipient is applied to its output, while the
                // with expression keeps ErrorMessage and the other members.
                var control = result.Control;
                if (control is not null)
                {
                    result = result with
                    {
                        Control = startup.ProjectNotificationRecipient(
                            startup.ProjectRestrictedObserver(control, actor),
                            actor)
                    };
                }

                // Null here lets the operation succeed; a non-null message becomes the operation's
                // reason, and ChangePhysicalControlAsync still returns this result when the two
                // match.
                return result.ErrorMessage;
            }
            catch (Exception ex) when (IsFileFailure(ex) || ex is ArgumentException)
            {
                // Only file failures and ArgumentException become reasons, through
                // PhysicalStartupReason; any other exception leaves ExecuteAsync and the
                // operation.
                return PhysicalStartupReason(ex.Message);
            }
        }
    }

    /// <summary>
    /// Does for schedule paths what PhysicalControlWork does for control:
    /// ChangePhysicalScheduleAsync fills the fields, ExecuteAsync runs inside the organization
    /// operation, and result carries the answer back out.
    /// </summary>
    private sealed class PhysicalScheduleWork
    {
        public RuntimeProcessState state;
        public PhysicalScheduleRequest request;
        public Guid organization;
        public OperatorAccountOwner owner;
        public string path;
        public Guid actor;
        public CancellationToken cancellation;
        public PhysicalScheduleResult result;

        internal async Task<string> ExecuteAsync(UserAccountSnapshot currentAccount)
        {
            // Null while the owner's snapshot still equals the admitted one; passed only to the
            // start and run-to calls below.
            string? AccountChanged() => owner.Snapshot == currentAccount ? null : "auth_account_changed";

            try
            {
                // The schedule request carries only its Startup, so a control request is built
                // around it so that the same FindPhysicalControl lookup can be used.
                var startup = state.FindPhysicalControl(
                    new PhysicalControlRequest(request.Startup, null, null, null, true, false));
                if (startup is null)
                {
                    return "physical_startup_changed";
                }

                // Same organization test as the control path: a startup mounted for another
                // organization is refused.
                if (startup.Scope.OrganizationId != organization)
                {
                    return "organization_mount_changed";
                }

                if (path == "/api/v1/organization-files/physical-schedules/start")
                {
                    // Start and run-to get the AccountChanged callback; every other path goes to
                    // ChangeScheduleAsync with the route path and no callback.
                    result = await startup.StartScheduleAsync(request, actor, AccountChanged, cancellation, null).ConfigureAwait(false);
                }
                else if (path == "/api/v1/organization-files/physical-schedules/run-to")
                {
                    result = await startup.RunToScheduleAsync(request, actor, AccountChanged, cancellation).ConfigureAwait(false);
                }
                else
                {
                    result = await startup.ChangeScheduleAsync(request, path, actor, cancellation, null).ConfigureAwait(false);
                }

                var schedules = result.Schedules;
                // A returned schedule set that PhysicalScheduleScope rejects for this request is
                // swapped for a failure with no schedules. If the operation then reports that same
                // reason, ChangePhysicalScheduleAsync returns the replacement.
                if (schedules is not null && !PhysicalScheduleScope(schedules, request))
                {
                    result = new PhysicalScheduleResult(false, null, "physical_schedule_changed");
                }

                return result.ErrorMessage;
            }
            catch (Exception ex) when (IsFileFailure(ex) || ex is ArgumentException)
            {
                // File failures and ArgumentException become a reason through
                // PhysicalStartupReason; other exceptions propagate.
                return PhysicalStartupReason(ex.Message);
            }
        }
    }

    /// <summary>
    /// Holds the node-name lookup and the world snapshot that ProjectPhysicalStartup builds, so
    /// that ToBlock and ToTrain can be passed straight to Select.
    /// </summary>
    private sealed class PhysicalStartupProjection
    {
        /// <summary>
        /// Keyed by node Id, built from definition.Nodes in ProjectPhysicalStartup.
        /// </summary>
        public Dictionary<Guid, string> names;
        public NativePhysicalWorldSnapshot world;

        internal PhysicalStartupBlock ToBlock(BlockOccupancyDefinition row)
        {
            // A block id missing from names gives null to ClipPhysicalName; the label "Block" is
            // used whenever ClipPhysicalName returns null.
            return new PhysicalStartupBlock(
                row.BlockId,
                ClipPhysicalName(names.GetValueOrDefault(row.BlockId)) ?? "Block");
        }

        internal PhysicalStartupTrain ToTrain(NativeWorldConsist row)
        {
            var definition = row.Binding.Definition;
            // The placement is null when the world has no train under this TrainId or that train
            // has no placement.
            var placement = world.Trains.GetValueOrDefault(definition.TrainId)?.Placement;
            // Without a placement the train is projected with no current block, an empty occupied
            // list, facing true and forward commanded true. With a placement, facing is true for
            // any Facing value other than the enum's default. A null clipped name becomes "Train".
            return new PhysicalStartupTrain(
                definition.TrainId,
                ClipPhysicalName(definition.Name) ?? "Train",
                placement?.CurrentBlockId,
                placement?.OccupiedBlockIds ?? ImmutableArray<Guid>.Empty,
                placement is null || placement.Facing != default,
                placement?.ForwardCommanded ?? true,
                definition.OutputConnectionId);
        }
    }

    /// <summary>
    /// Carries values out of the export operation in ExportForUploadAsync: usage and sessions are
    /// written inside the operation callback and read after it returns.
    /// </summary>
    private sealed class ReturnExportWork
    {
        public RuntimeProcessState state;
        public Guid organization;
        public ExportForUploadRequest request;
        /// <summary>
        /// Read before the export; its Batches go into the package and, after success, its
        /// Sequences are acknowledged and its Records returned.
        /// </summary>
        public DriverUsageForReturn usage;
        public int sessions;
    }

    /// <summary>
    /// Picks the triage target by path: the physical triage route goes to the running physical
    /// startup, and any other path goes to the simulation session.
    /// </summary>
    private sealed class NotificationTriageWork
    {
        public OperatorAccountOwner owner;
        public string path;
        public RuntimeProcessState state;
        public RuleNotificationTriageRequest request;
        public Guid actor;
        public CancellationToken cancellation;
        public RuleNotificationTriageResult result;

        internal async Task<string> ExecuteAsync(UserAccountSnapshot account)
        {
            // Null while the owner's snapshot equals the admitted account; both triage targets
            // receive it.
            string? AccountChanged() => owner.Snapshot == account ? null : "auth_account_changed";

            if (path == "/api/v1/organization-files/physical-control/notifications/triage")
            {
                NativePhysicalStartupOwner startup;
                // C# forbids await inside a lock, so the startup reference is copied under
                // accountGate and triage runs on that copy after the gate is released.
                lock (state.accountGate)
                {
                    startup = state.physicalStartup;
                }

                if (startup is null)
                {
                    // No running startup means the request's target is gone; nothing is triaged.
                    return "physical_startup_changed";
                }

                result = await startup.TriageNotificationsAsync(request, actor, AccountChanged, cancellation).ConfigureAwait(false);
            }
            else
            {
                OrganizationSimulationSession session;
                lock (state.accountGate)
                {
                    // Same copy-under-the-gate step for the simulation session.
                    session = state.simulation;
                }

                if (session is null)
                {
                    // A null session makes this the operation's reason; result stays null, so the
                    // caller builds its refusal from the operation.
                    return "simulation_session_changed";
                }

                result = await session.TriageNotificationsAsync(request, actor, AccountChanged, cancellation).ConfigureAwait(false);
            }

            // Null on success; otherwise the triage's own message becomes the operation's reason.
            return result.ErrorMessage;
        }
    }

    /// <summary>
    /// Pairs a calibration begin request with the state and owner; both predicates match an entry
    /// whose recording RunId equals the request's RunId.
    /// </summary>
    private sealed class SensorCalibrationWork
    {
        public RuntimeProcessState state;
        public BeginSensorCalibrationRequest request;
        public OperatorAccountOwner owner;

        internal bool MatchesRun(RuntimeSensorCalibrationEntry row)
        {
            return row.Recording.RunId == request.RunId;
        }

        internal bool MatchesActiveRun(RuntimeSensorCalibrationEntry row)
        {
            return row.Recording.RunId == request.RunId;
        }
    }

    private sealed class CalibrationHardwareWork
    {
        public bool holdHardware;
        public RuntimeProcessState state;
        public bool requireIdleFiles;
        public Guid org;
        public Guid mountId;
        /// <summary>
        /// Given an account snapshot, a Guid, the organization file owner and the calibration
        /// output, this callback yields a reason string.
        /// </summary>
        public Func<UserAccountSnapshot, Guid, OrganizationFileOwner, SensorCalibrationOutput, Task<string>> work;
        public Guid actor;
        public SensorCalibrationOutput output;
    }

    /// <summary>
    /// Applies one composition command to the simulation session and keeps the resulting snapshot
    /// in composition for the caller.
    /// </summary>
    private sealed class SimulationCompositionWork
    {
        public RuntimeProcessState state;
        public SimulationCompositionCommand command;
        public TrainCompositionSnapshot composition;

        internal async Task<string> ExecuteAsync(UserAccountSnapshot admitted)
        {
            OrganizationSimulationSession session;
            lock (state.accountGate)
            {
                session = state.simulation;
                // The session must still be the one bound to the admitted account; when
                // simulationAccount has moved on or no session exists, nothing is sent.
                if (admitted != state.simulationAccount || session is null)
                {
                    return "simulation_session_changed";
                }
            }

            // The command is awaited outside the lock. composition is stored even when error is
            // non-null, so the caller may see a snapshot next to a failure.
            var (error, snapshot) = await session.CompositionAsync(command).ConfigureAwait(false);
            composition = snapshot;
            return error;
        }
    }

    /// <summary>
    /// Bundles a simulation start request with forwarding callbacks that tag train-sync captures
    /// and milestones with the request's organization and layout.
    /// </summary>
    private sealed class SimulationStartWork
    {
        public RuntimeProcessState state;
        public StartSimulationSessionRequest request;
        public OperatorAccountOwner owner;
        public OrganizationSimulationRecoveryChoice recoveryChoice;

        internal Task RecordTrainSyncAsync(DesktopTrainSyncCapture capture, CancellationToken token)
        {
            // Forwards a train-sync capture for the request's organization and layout; the
            // returned task completes when the state's recording does.
            return state.RecordDesktopTrainSyncAsync(request.OrganizationId, request.LayoutId, capture, token);
        }

        internal void RecordFirstMovement()
        {
            // Records the "first_simulated_movement" milestone for the request's organization and
            // layout.
            state.RecordInstallMilestone(request.OrganizationId, "first_simulated_movement", request.LayoutId);
        }
    }

    /// <summary>
    /// Decides whether a simulation start admitted for one account and file state may still go
    /// ahead.
    /// </summary>
    private sealed class SimulationStartGuard
    {
        public UserAccountSnapshot admitted;
        public OrganizationFileOwner files;
        public SimulationStartWork work;

        internal bool IsStillCurrent()
        {
            // True only when the state is not stopping, the owner's snapshot still equals the
            // admitted one, the file snapshot has the request's mount and is neither changing nor
            // stopping, and its selected layout is the request's layout.
            if (!work.state.stopping && work.owner.Snapshot == admitted)
            {
                // Snapshot is read once, so every test is taken from the same state.
                var snapshot = files.Snapshot;
                if (snapshot.MountId == work.request.MountId
                    && !snapshot.IsChanging
                    && !snapshot.IsStopping)
                {
                    return snapshot.SelectedLayoutId == work.request.LayoutId;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The shared frame of every physical change: a locally operating, signed-in account whose
    /// snapshot is still the one the route captured; the change runs as an organization operation
    /// against the physical startup the request names, rechecking the account between steps.
    /// </summary>
    private async Task<TResult> RunPhysicalChangeAsync<TResult>(
        OperatorAccountOwner owner,
        PhysicalStartupRequest startupRequest,
        UserAccountSnapshot? expected,
        Func<NativePhysicalStartupOwner, Guid, Func<string?>, Task<TResult>> change,
        Func<TResult, string?> reason,
        Func<string, TResult> refused,
        CancellationToken cancellation)
        where TResult : class
    {
        // The snapshot is read once here; the checks and the account handed to the operation all
        // use this same value.
        var account = owner.Snapshot;
        // A change needs a local operator with an authorized organization and a non-empty user id;
        // reads pass Guid.Empty as their actor, so a change actor can never equal it.
        if (!UserAccountOperating.OperatesLocally(account) || account.AuthorizedOrganizationId is not { } organization ||
            account.UserId is not { } actor || actor == Guid.Empty) return refused("auth_required");
        // A null expected skips this test; otherwise the route's captured snapshot must still
        // equal the current one.
        if (expected is not null && account != expected) return refused("auth_account_changed");
        // Set only inside the operation callback after change returns; it stays null when the
        // callback stops at the lookup or organization test or throws.
        TResult? result = null;
        var operation = await owner.RunOrganizationOperationAsync(
            organization,
            async currentAccount =>
            {
                string? AccountChanged() => owner.Snapshot == currentAccount ? null : "auth_account_changed";
                try
                {
                    // The startup request is wrapped in a control request so that every board
                    // shares one lookup.
                    var startup = FindPhysicalControl(new PhysicalControlRequest(startupRequest));
                    if (startup is null) return "physical_startup_changed";
                    if (startup.Scope.OrganizationId != organization) return "organization_mount_changed";
                    // The startup receives the actor and the AccountChanged callback, so it can
                    // stop between its own steps once the account moves on.
                    result = await change(startup, actor, AccountChanged).ConfigureAwait(false);
                    // For every caller in this class, reason reads the result's ErrorMessage, so a
                    // null message lets the operation succeed.
                    return reason(result);
                }
                catch (Exception error) when (IsFileFailure(error) || error is ArgumentException)
                {
                    return PhysicalStartupReason(error.Message);
                }
            }, cancellation, account).ConfigureAwait(false);
        // A refusal the change itself recorded passes through whole; any other failure is
        // rebuilt from the operation's reason.
        if (result is not null && (operation.Success || operation.ErrorMessage == reason(result))) return result;
        // Example: when the lookup finds no startup the callback returns
        // "physical_startup_changed" and result stays null, so the caller receives
        // refused(PhysicalStartupReason("physical_startup_changed")). When change returned a
        // result whose message matches the failed operation's message, that result is returned
        // above.
        return refused(PhysicalStartupReason(operation.ErrorMessage));
    }

    /// <summary>
    /// The shared frame of every physical read: the running startup the request names, read
    /// without an actor; the owner answers a read path from its own snapshot.
    /// </summary>
    private async Task<TResult> RunPhysicalReadAsync<TResult>(
        PhysicalStartupRequest startupRequest,
        Func<NativePhysicalStartupOwner, Task<TResult>> read,
        Func<string, TResult> refused)
    {
        // Reads take no account and run no organization operation; unlike the change frame, they
        // also turn InvalidOperationException into a refusal.
        try
        {
            var startup = FindPhysicalControl(new PhysicalControlRequest(startupRequest));
            // A missing startup is refused with "physical_startup_changed"; otherwise read
            // receives the startup, and its own failures are returned as its result carries them.
            return startup is null ? refused("physical_startup_changed") : await read(startup).ConfigureAwait(false);
        }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException || error is InvalidOperationException)
        {
            // The exception message goes through PhysicalStartupReason before the caller's refused
            // builds the result.
            return refused(PhysicalStartupReason(error.Message));
        }
    }

    /// <summary>
    /// The composition change receives the AccountChanged callback last, after the cancellation
    /// token.
    /// </summary>
    internal Task<PhysicalCompositionResult> ChangePhysicalCompositionAsync(
        OperatorAccountOwner owner, PhysicalCompositionRequest request, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => startup.MutateCompositionAsync(request, actor, cancellation, changed),
            static result => result.ErrorMessage, static reason => new PhysicalCompositionResult(false, null, reason),
            cancellation);

    /// <summary>
    /// The read goes through the same MutateCompositionAsync entry with Guid.Empty as actor and no
    /// callback, so it answers without an operator.
    /// </summary>
    internal Task<PhysicalCompositionResult> ObservePhysicalCompositionAsync(
        PhysicalCompositionRequest request, CancellationToken cancellation) =>
        RunPhysicalReadAsync(request.Startup,
            startup => startup.MutateCompositionAsync(request, Guid.Empty, cancellation, null),
            static reason => new PhysicalCompositionResult(false, null, reason));

    /// <summary>
    /// The conductor-freight result has four members, so a refusal fills both data slots with null
    /// and keeps only the reason.
    /// </summary>
    internal Task<PhysicalConductorFreightResult> ChangePhysicalConductorFreightAsync(
        OperatorAccountOwner owner, PhysicalConductorFreightRequest request, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => startup.MutateConductorFreightAsync(request, actor, cancellation, changed),
            static result => result.ErrorMessage,
            static reason => new PhysicalConductorFreightResult(false, null, null, reason), cancellation);

    /// <summary>
    /// Uses the same account gate as RunPhysicalChangeAsync, but routes through
    /// PhysicalControlWork, which chooses the startup call by path and narrows the returned control
    /// for the actor.
    /// </summary>
    internal async Task<PhysicalControlResult> ChangePhysicalControlAsync(
        OperatorAccountOwner owner, PhysicalControlRequest request, string path, UserAccountSnapshot? expected,
        CancellationToken cancellation)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account) || account.AuthorizedOrganizationId is not { } organization ||
            account.UserId is not { } actor || actor == Guid.Empty) return new(false, null, "auth_required");
        if (expected is not null && account != expected) return new(false, null, "auth_account_changed");
        var work = new PhysicalControlWork
        {
            state = this, owner = owner, request = request, organization = organization, path = path,
            actor = actor, cancellation = cancellation,
        };
        var operation = await owner.RunOrganizationOperationAsync(
            organization, async current => await work.ExecuteAsync(current).ConfigureAwait(false),
            cancellation, account).ConfigureAwait(false);
        // Returns the work's result when the operation succeeded or failed with that result's own
        // message; otherwise the refusal carries the operation's message through
        // PhysicalStartupReason.
        if (work.result is { } result && (operation.Success || operation.ErrorMessage == result.ErrorMessage)) return result;
        return new(false, null, PhysicalStartupReason(operation.ErrorMessage));
    }

    /// <summary>
    /// Observe and stop skip the account checks and go straight to PhysicalControlCoreAsync with
    /// the path.
    /// </summary>
    internal Task<PhysicalControlResult> ObserveOrStopPhysicalControlAsync(PhysicalControlRequest request, string path) =>
        PhysicalControlCoreAsync(request, path);

    /// <summary>
    /// Only the begin path receives the AccountChanged callback; every other dispatch path goes to
    /// CommandDispatchAsync with the route path.
    /// </summary>
    internal Task<PhysicalDispatchResult> ChangePhysicalDispatchAsync(
        OperatorAccountOwner owner, PhysicalDispatchRequest request, string path, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => path == PhysicalDispatchProtocol.BeginPath
                ? startup.BeginDispatchAsync(request, actor, changed, cancellation)
                : startup.CommandDispatchAsync(request, path, actor, cancellation),
            static result => result.ErrorMessage, static reason => new PhysicalDispatchResult(false, null!, reason),
            cancellation);

    /// <summary>
    /// DispatchSnapshot runs synchronously inside RunPhysicalReadAsync's try, so its exceptions are
    /// filtered there like any other read failure.
    /// </summary>
    internal Task<PhysicalDispatchResult> ObservePhysicalDispatchAsync(PhysicalDispatchRequest request) =>
        RunPhysicalReadAsync(request.Startup,
            startup => Task.FromResult(new PhysicalDispatchResult(true, startup.DispatchSnapshot(), null)),
            static reason => new PhysicalDispatchResult(false, null!, reason));

    /// <summary>
    /// Industry changes always use the fixed command path, whatever route reached this method.
    /// </summary>
    internal Task<PhysicalIndustryResult> ChangePhysicalIndustryAsync(
        OperatorAccountOwner owner, PhysicalIndustryRequest request, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => startup.ChangeIndustryAsync(
                request, "/api/v1/organization-files/physical-industry/command", actor, changed, cancellation),
            static result => result.ErrorMessage, static reason => new PhysicalIndustryResult(false, null, reason),
            cancellation);

    /// <summary>
    /// The industry read still comes through the account: the board it shows depends on the
    /// operator, so a changed account is refused like a change.
    /// </summary>
    internal Task<PhysicalIndustryResult> ObservePhysicalIndustryAsync(
        OperatorAccountOwner owner, PhysicalIndustryRequest request, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => startup.ChangeIndustryAsync(
                request, "/api/v1/organization-files/physical-industry/read", actor, changed, cancellation),
            static result => result.ErrorMessage, static reason => new PhysicalIndustryResult(false, null, reason),
            cancellation);

    /// <summary>
    /// Same gate as the other changes, but the work is AssignPhysicalCabAsync, which receives the
    /// path, the actor and a slot to write its result into.
    /// </summary>
    internal async Task<PhysicalCabAssignmentResult> ChangePhysicalCabsAsync(
        OperatorAccountOwner owner, PhysicalCabAssignmentRequest request, string path, UserAccountSnapshot? expected,
        CancellationToken cancellation)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account) || account.AuthorizedOrganizationId is not { } organization ||
            account.UserId is not { } actor || actor == Guid.Empty) return new(false, null, "auth_required");
        if (expected is not null && account != expected) return new(false, null, "auth_account_changed");
        // A one-element array lets AssignPhysicalCabAsync hand its result back across the
        // operation callback; result[0] stays null if it never writes it.
        var result = new PhysicalCabAssignmentResult?[1];
        var operation = await owner.RunOrganizationOperationAsync(
            organization,
            current => AssignPhysicalCabAsync(current, request, organization, owner, path, actor, result, cancellation),
            cancellation, account).ConfigureAwait(false);
        // The assigned result is returned when the operation succeeded or failed with the same
        // message; otherwise the operation's message goes through PhysicalStartupReason.
        if (result[0] is { } assigned && (operation.Success || operation.ErrorMessage == assigned.ErrorMessage)) return assigned;
        return new(false, null, PhysicalStartupReason(operation.ErrorMessage));
    }

    /// <summary>
    /// A synchronous read with no account: the startup projects its cab view for this request.
    /// </summary>
    internal PhysicalCabAssignmentResult ObservePhysicalCabs(PhysicalCabAssignmentRequest request)
    {
        try
        {
            var startup = FindPhysicalControl(new PhysicalControlRequest(request.Startup));
            // A missing startup is refused; otherwise the snapshot is wrapped as a success with a
            // null message.
            return startup is null
                ? new(false, null, "physical_startup_changed")
                : new(true, startup.CabSnapshot(request), null);
        }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException || error is InvalidOperationException)
        {
            return new(false, null, PhysicalStartupReason(error.Message));
        }
    }

    /// <summary>
    /// Formation changes always use the save path and pass the callback last.
    /// </summary>
    internal Task<PhysicalFormationResult> ChangePhysicalFormationAsync(
        OperatorAccountOwner owner, PhysicalFormationRequest request, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => startup.FormationAsync(
                request, "/api/v1/organization-files/physical-formation/save", actor, cancellation, changed),
            static result => result.ErrorMessage, static reason => new PhysicalFormationResult(false, null, reason),
            cancellation);

    /// <summary>
    /// Reads use the read path with Guid.Empty as actor and no change callback.
    /// </summary>
    internal Task<PhysicalFormationResult> ObservePhysicalFormationAsync(
        PhysicalFormationRequest request, CancellationToken cancellation) =>
        RunPhysicalReadAsync(request.Startup,
            startup => startup.FormationAsync(
                request, "/api/v1/organization-files/physical-formation/read", Guid.Empty, cancellation),
            static reason => new PhysicalFormationResult(false, null, reason));

    /// <summary>
    /// The route path goes straight to ChangeFreightAsync, which picks the freight command from it.
    /// </summary>
    internal Task<PhysicalFreightResult> ChangePhysicalFreightAsync(
        OperatorAccountOwner owner, PhysicalFreightRequest request, string path, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => startup.ChangeFreightAsync(request, path, actor, changed, cancellation),
            static result => result.ErrorMessage, static reason => new PhysicalFreightResult(false, null, reason),
            cancellation);

    /// <summary>
    /// The read passes a callback that always returns null, so the freight read never sees an
    /// account change.
    /// </summary>
    internal Task<PhysicalFreightResult> ObservePhysicalFreightAsync(
        PhysicalFreightRequest request, CancellationToken cancellation) =>
        RunPhysicalReadAsync(request.Startup,
            startup => startup.ChangeFreightAsync(
                request, "/api/v1/organization-files/physical-freight/read", Guid.Empty, static () => null, cancellation),
            static reason => new PhysicalFreightResult(false, null, reason));

    /// <summary>
    /// The route path decides the hosted-turnout command inside ChangeHostedTurnoutsAsync.
    /// </summary>
    internal Task<PhysicalHostedTurnoutResult> ChangePhysicalHostedTurnoutsAsync(
        OperatorAccountOwner owner, PhysicalHostedTurnoutRequest request, string path, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => startup.ChangeHostedTurnoutsAsync(request, path, actor, changed, cancellation),
            static result => result.ErrorMessage,
            static reason => new PhysicalHostedTurnoutResult(false, null, reason), cancellation);

    /// <summary>
    /// Synchronous read of the hosted-turnout view for this request; there is no account check.
    /// </summary>
    internal PhysicalHostedTurnoutResult ObservePhysicalHostedTurnouts(PhysicalHostedTurnoutRequest request)
    {
        try
        {
            var startup = FindPhysicalControl(new PhysicalControlRequest(request.Startup));
            return startup is null
                ? new(false, null, "physical_startup_changed")
                : new(true, startup.HostedTurnoutSnapshot(request), null);
        }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException || error is InvalidOperationException)
        {
            return new(false, null, PhysicalStartupReason(error.Message));
        }
    }

    /// <summary>
    /// Inspection takes the cancellation token before the actor and callback, unlike most startup
    /// calls here.
    /// </summary>
    internal Task<PhysicalInspectionResult> ChangePhysicalInspectionAsync(
        OperatorAccountOwner owner, PhysicalInspectionRequest request, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => startup.ChangeInspectionAsync(
                request, "/api/v1/organization-files/physical-inspection/command", cancellation, actor, changed),
            static result => result.ErrorMessage, static reason => new PhysicalInspectionResult(false, null, reason),
            cancellation);

    /// <summary>
    /// The read uses the read path with Guid.Empty as actor and a null callback.
    /// </summary>
    internal Task<PhysicalInspectionResult> ObservePhysicalInspectionAsync(
        PhysicalInspectionRequest request, CancellationToken cancellation) =>
        RunPhysicalReadAsync(request.Startup,
            startup => startup.ChangeInspectionAsync(
                request, "/api/v1/organization-files/physical-inspection/read", cancellation, Guid.Empty, null),
            static reason => new PhysicalInspectionResult(false, null, reason));

    /// <summary>
    /// MechanicAsync takes the path last; changes always use the command path.
    /// </summary>
    internal Task<PhysicalMechanicResult> ChangePhysicalMechanicAsync(
        OperatorAccountOwner owner, PhysicalMechanicRequest request, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => startup.MechanicAsync(
                request, cancellation, actor, changed, "/api/v1/organization-files/physical-mechanic/command"),
            static result => result.ErrorMessage, static reason => new PhysicalMechanicResult(false, null, reason),
            cancellation);

    /// <summary>
    /// The mechanic read uses the read path with no actor and no callback.
    /// </summary>
    internal Task<PhysicalMechanicResult> ObservePhysicalMechanicAsync(
        PhysicalMechanicRequest request, CancellationToken cancellation) =>
        RunPhysicalReadAsync(request.Startup,
            startup => startup.MechanicAsync(
                request, cancellation, Guid.Empty, null, "/api/v1/organization-files/physical-mechanic/read"),
            static reason => new PhysicalMechanicResult(false, null, reason));

    /// <summary>
    /// Start and command are the positive operations paths; both carry their material in the
    /// request: the start goes to the owner's start, the command to its command.
    /// </summary>
    internal Task<PhysicalOperationsResult> ChangePhysicalOperationsAsync(
        OperatorAccountOwner owner, PhysicalOperationsRequest request, string path, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => path == PhysicalOperationsProtocol.CommandPath
                ? startup.CommandOperationsAsync(request, actor, () => changed() ?? null!, cancellation)
                : startup.StartOperationsAsync(request, actor, () => changed() ?? null!, cancellation),
            static result => result.ErrorMessage,
            static reason => new PhysicalOperationsResult(false, null, reason), cancellation);

    /// <summary>
    /// Read answers the owner's snapshot as the signed-in account's user sees it (its yardmaster
    /// and hostler actions); end closes the operating session without an actor.
    /// </summary>
    internal Task<PhysicalOperationsResult> ObserveOrEndPhysicalOperationsAsync(
        OperatorAccountOwner owner, PhysicalOperationsRequest request, string path, CancellationToken cancellation) =>
        RunPhysicalReadAsync(request.Startup,
            startup => path == "/api/v1/organization-files/physical-operations/end"
                ? startup.EndOperationsAsync(request, null, cancellation)
                : Task.FromResult(new PhysicalOperationsResult(true, startup.OperationsSnapshot(
                    UserAccountOperating.OperatesLocally(owner.Snapshot) ? owner.Snapshot.UserId : null), null!)),
            static reason => new PhysicalOperationsResult(false, null, reason));

    /// <summary>
    /// Same account gate as RunPhysicalChangeAsync; PhysicalScheduleWork then chooses the schedule
    /// call by path and checks the returned scope.
    /// </summary>
    internal async Task<PhysicalScheduleResult> ChangePhysicalScheduleAsync(
        OperatorAccountOwner owner, PhysicalScheduleRequest request, string path, UserAccountSnapshot? expected,
        CancellationToken cancellation)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account) || account.AuthorizedOrganizationId is not { } organization ||
            account.UserId is not { } actor || actor == Guid.Empty) return new(false, null!, "auth_required");
        if (expected is not null && account != expected) return new(false, null!, "auth_account_changed");
        var work = new PhysicalScheduleWork
        {
            state = this, request = request, organization = organization, owner = owner, path = path,
            actor = actor, cancellation = cancellation,
        };
        var operation = await owner.RunOrganizationOperationAsync(
            organization, async current => await work.ExecuteAsync(current).ConfigureAwait(false),
            cancellation, account).ConfigureAwait(false);
        // A replaced "physical_schedule_changed" result is returned here when the operation
        // reports that same message.
        if (work.result is { } result && (operation.Success || operation.ErrorMessage == result.ErrorMessage)) return result;
        return new(false, null!, PhysicalStartupReason(operation.ErrorMessage));
    }

    /// <summary>
    /// A synchronous schedule read with no account; it applies the same scope test the change path
    /// applies to its result.
    /// </summary>
    internal PhysicalScheduleResult ObservePhysicalSchedule(PhysicalScheduleRequest request)
    {
        try
        {
            var startup = FindPhysicalControl(new PhysicalControlRequest(request.Startup));
            if (startup is null) return new(false, null!, "physical_startup_changed");
            var schedules = startup.ScheduleSnapshot();
            // A snapshot that PhysicalScheduleScope rejects for this request is withheld and
            // refused instead of returned.
            return PhysicalScheduleScope(schedules, request)
                ? new(true, schedules, null)
                : new(false, null!, "physical_schedule_changed");
        }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException || error is InvalidOperationException)
        {
            return new(false, null!, PhysicalStartupReason(error.Message));
        }
    }

    /// <summary>
    /// Track-work changes always use the command path and pass the callback last.
    /// </summary>
    internal Task<PhysicalTrackWorkResult> ChangePhysicalTrackWorkAsync(
        OperatorAccountOwner owner, PhysicalTrackWorkRequest request, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => startup.ChangeTrackWorkAsync(
                request, "/api/v1/organization-files/physical-track-work/command", actor, cancellation, changed),
            static result => result.ErrorMessage, static reason => new PhysicalTrackWorkResult(false, null, reason),
            cancellation);

    /// <summary>
    /// The track-work read is projected for the operator, so it runs through the account like a
    /// change, on the read path.
    /// </summary>
    internal Task<PhysicalTrackWorkResult> ObservePhysicalTrackWorkAsync(
        OperatorAccountOwner owner, PhysicalTrackWorkRequest request, UserAccountSnapshot? expected,
        CancellationToken cancellation) =>
        RunPhysicalChangeAsync(owner, request.Startup, expected,
            (startup, actor, changed) => startup.ChangeTrackWorkAsync(
                request, "/api/v1/organization-files/physical-track-work/read", actor, cancellation, changed),
            static result => result.ErrorMessage, static reason => new PhysicalTrackWorkResult(false, null, reason),
            cancellation);

    /// <summary>
    /// Same gate as the physical changes; NotificationTriageWork then picks the physical startup or
    /// the simulation session by path.
    /// </summary>
    internal async Task<RuleNotificationTriageResult> TriageRuleNotificationsAsync(
        OperatorAccountOwner owner, UserAccountSnapshot? expected, RuleNotificationTriageRequest request, string path,
        CancellationToken cancellation)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account) || account.AuthorizedOrganizationId is not { } organization ||
            account.UserId is not { } actor || actor == Guid.Empty) return RuleNotificationTriageRefused("auth_required");
        if (expected is not null && account != expected) return RuleNotificationTriageRefused("auth_account_changed");
        var work = new NotificationTriageWork
        {
            owner = owner, path = path, state = this, request = request, actor = actor, cancellation = cancellation,
        };
        var operation = await owner.RunOrganizationOperationAsync(
            organization, async current => await work.ExecuteAsync(current).ConfigureAwait(false),
            cancellation, account).ConfigureAwait(false);
        if (work.result is { } result && (operation.Success || operation.ErrorMessage == result.ErrorMessage)) return result;
        // Unlike the physical changes, the operation's message is used as it stands, with
        // "rule_notification_unavailable" when it is null.
        return RuleNotificationTriageRefused(operation.ErrorMessage ?? "rule_notification_unavailable");
    }

    /// <summary>
    /// Seals the mounted layout's imported state, its final sessions and the pending driver-usage
    /// batches into a return package at the request's target path. The usage is read before the
    /// export and acknowledged only once the package is written.
    /// </summary>
    internal async Task<ExportForUploadResult> ExportForUploadAsync(
        OperatorAccountOwner owner, ExportForUploadRequest request, UserAccountSnapshot? expected,
        CancellationToken cancellation)
    {
        // The export needs a local operator with an authorized organization, but no user id.
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account) || account.AuthorizedOrganizationId is not { } organization)
            return new(false, account, 0, "auth_required");
        if (expected is not null && account != expected) return new(false, account, 0, "auth_account_changed");
        // The operation callback fills usage and sessions; they are read only after a successful
        // operation.
        var work = new ReturnExportWork { state = this, organization = organization, request = request };
        var operation = await owner.RunOrganizationOperationAsync(
            organization,
            async current =>
            {
                OrganizationFileOwner? files;
                // The file owner is copied under the gate; while the state is stopping it counts
                // as unavailable.
                lock (accountGate) files = stopping ? null : organizationFiles;
                if (files is null) return "organization_files_unavailable";
                var identity = GetOrganizationInstallIdentity();
                // Both an install identity and an issuer factory are needed to sign a return
                // package.
                if (identity is null || organizationImportIssuerFactory is null) return "organization_return_unavailable";
                try
                {
                    // Usage is read first so that the batches written into the package are exactly
                    // the ones acknowledged later.
                    work.usage = await ReadDriverUsageForReturnAsync(organization, cancellation).ConfigureAwait(false);
                    // The issuer is disposed when this try block ends, after the export has used
                    // it.
                    using var issuer = organizationImportIssuerFactory();
                    var export = await files.ExportForUploadAsync(
                        request.MountId, request.LayoutId, issuer, identity, request.TargetPath,
                        work.usage.Batches, cancellation).ConfigureAwait(false);
                    work.sessions = export.Sessions;
                    return null;
                }
                catch (Exception error) when (IsFileFailure(error) || error is ArgumentException)
                {
                    // A message is passed on only when it is non-empty and made only of a–z, 0–9
                    // and '_'. For example "mount_locked" passes, while "File not found" becomes
                    // "organization_return_unavailable".
                    return error.Message is { Length: > 0 } message
                        && message.All(static c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
                        ? message
                        : "organization_return_unavailable";
                }
            }, cancellation, account).ConfigureAwait(false);
        // On failure nothing is acknowledged, so the same usage is read again by the next export.
        if (!operation.Success) return new(false, operation.Account, 0, operation.ErrorMessage ?? "organization_return_unavailable");
        // Sequences are acknowledged only after the package was written; with none, the call is
        // skipped.
        if (work.usage.Sequences.Length > 0)
            await AcknowledgeRuntimeFeedbackAsync(work.usage.Sequences, cancellation).ConfigureAwait(false);
        // Success reports the operation's account, the session count from the export and the usage
        // records.
        return new(true, operation.Account, work.sessions, null, work.usage.Records);
    }

    /// <summary>
    /// Route prefix stripped from startup paths to get the bare command name.
    /// </summary>
    private const string PhysicalStartupPathPrefix = "/api/v1/organization-files/physical-startup/";

    /// <summary>
    /// Every startup refusal passes through PhysicalStartupReason, including the fixed reasons
    /// given here.
    /// </summary>
    private static PhysicalStartupResult PhysicalStartupRefused(string reason) =>
        new(false, null!, PhysicalStartupReason(reason));

    /// <summary>
    /// The physical startup's own lifecycle and commands, run as an organization operation for a
    /// locally operating account still equal to the captured one: prepare and refresh-episode
    /// start the startup on the mounted layout (refresh restarts it with the requested era),
    /// release stops it; the other paths command the running startup the request names.
    /// </summary>
    internal async Task<PhysicalStartupResult> ChangePhysicalStartupAsync(
        OperatorAccountOwner owner, PhysicalStartupRequest request, string path, UserAccountSnapshot? expected,
        CancellationToken cancellation)
    {
        // Same account gate as the physical changes; the actor is also used for the startup
        // commands below.
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account) || account.AuthorizedOrganizationId is not { } organization ||
            account.UserId is not { } actor || actor == Guid.Empty) return PhysicalStartupRefused("auth_required");
        if (expected is not null && account != expected) return PhysicalStartupRefused("auth_account_changed");
        PhysicalStartupResult? result = null;
        var operation = await owner.RunOrganizationOperationAsync(organization, async current =>
        {
            try
            {
                // For example "/api/v1/organization-files/physical-startup/clock" gives "clock"; a
                // path without the prefix is used whole as the command.
                var command = path.StartsWith(PhysicalStartupPathPrefix, StringComparison.Ordinal)
                    ? path[PhysicalStartupPathPrefix.Length..]
                    : path;
                // Prepare and refresh-episode need no running startup; refresh passes true so that
                // an existing startup for the same scope is restarted.
                if (command is "prepare" or "refresh-episode")
                {
                    result = await PreparePhysicalStartupAsync(
                        owner, current, request, command == "refresh-episode", organization, actor, cancellation)
                        .ConfigureAwait(false);
                    // The prepare result is kept either way; its message becomes the operation's
                    // reason on failure, so it is returned below when the messages match.
                    return result.Success ? null : result.ErrorMessage;
                }
                // Every other command acts on the running startup the request names, after the
                // same lookup and organization test as the board changes.
                var startup = FindPhysicalControl(new PhysicalControlRequest(request));
                if (startup is null) return "physical_startup_changed";
                if (startup.Scope.OrganizationId != organization) return "organization_mount_changed";
                // The snapshot is projected before release because the startup is disposed during
                // release; the answer then reports phase "released" and no runtime ownership.
                if (command == "release")
                {
                    var projected = ProjectPhysicalStartup(startup.Snapshot());
                    if (await ReleasePhysicalStartupCoreAsync().ConfigureAwait(false) is { } failure) return failure;
                    result = new(true, projected with { Phase = "released", OwnsRuntime = false }, null!);
                    return null;
                }
                // Each command returns the startup's new snapshot. Missing ids are sent as
                // Guid.Empty, and an unknown command throws ArgumentException, which the catch
                // turns into a reason.
                NativePhysicalStartupSnapshot snapshot = command switch
                {
                    "clock" => await startup.CommandClockAsync(request.ClockCommand, cancellation).ConfigureAwait(false),
                    "accept-state" => await startup.AcceptStateAsync(actor, cancellation, request.QuickStart)
                        .ConfigureAwait(false),
                    "reset-devices" => await startup.ResetDevicesAsync(
                        "manual", cancellation).ConfigureAwait(false),
                    "adopt-locomotive" => await startup.AdoptLocomotiveAsync(
                        request.RollingStockId ?? Guid.Empty, request.OutputConnectionId ?? Guid.Empty, actor,
                        cancellation).ConfigureAwait(false),
                    "place-train" => await startup.PlaceTrainAsync(
                        request.TrainId ?? Guid.Empty, request.CurrentBlockId ?? Guid.Empty,
                        request.OccupiedBlockIds.IsDefaultOrEmpty
                            ? [request.CurrentBlockId ?? Guid.Empty]
                            : request.OccupiedBlockIds,
                        request.FacingForward ? TrainFacingOrientation.TowardBlockEnd
                            : TrainFacingOrientation.TowardBlockStart,
                        request.ForwardCommanded, actor, cancellation).ConfigureAwait(false),
                    "stop-reset" => await startup.StopResetAsync().ConfigureAwait(false),
                    _ => throw new ArgumentException("physical_startup_request_invalid"),
                };
                // Success carries the projected snapshot and a null message.
                result = new(true, ProjectPhysicalStartup(snapshot), null!);
                return null;
            }
            catch (Exception error) when (IsFileFailure(error) || error is ArgumentException or InvalidOperationException)
            {
                return PhysicalStartupReason(error.Message);
            }
        }, cancellation, account).ConfigureAwait(false);
        // When the operation fails with some other message, or result was never set, the refusal
        // uses that message, or "physical_startup_unavailable" when it is null.
        if (result is { } done && (operation.Success || operation.ErrorMessage == done.ErrorMessage)) return done;
        return PhysicalStartupRefused(operation.ErrorMessage ?? "physical_startup_unavailable");
    }

    /// <summary>The running startup the request names, as the head's startup board shows it.</summary>
    internal Task<PhysicalStartupResult> ObservePhysicalStartupAsync(
        OperatorAccountOwner owner, PhysicalStartupRequest request, CancellationToken cancellation)
    {
        // Cancellation throws here instead of producing a refusal.
        cancellation.ThrowIfCancellationRequested();
        var account = owner.Snapshot;
        // A read needs a local operator with an authorized organization but no user id; the
        // organization still scopes which startup may be shown.
        if (!UserAccountOperating.OperatesLocally(account) || account.AuthorizedOrganizationId is not { } organization)
            return Task.FromResult(PhysicalStartupRefused("auth_required"));
        try
        {
            var startup = FindPhysicalControl(new PhysicalControlRequest(request));
            if (startup is null) return Task.FromResult(PhysicalStartupRefused("physical_startup_changed"));
            if (startup.Scope.OrganizationId != organization)
                return Task.FromResult(PhysicalStartupRefused("organization_mount_changed"));
            return Task.FromResult(new PhysicalStartupResult(true, ProjectPhysicalStartup(startup.Snapshot()), null!));
        }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException or InvalidOperationException)
        {
            // The exception message goes through PhysicalStartupRefused, which applies
            // PhysicalStartupReason.
            return Task.FromResult(PhysicalStartupRefused(error.Message));
        }
    }

    /// <summary>
    /// Starts the physical startup on the mounted files and the hardware runtime of the request's
    /// layout, with the episode the request names admitted; a startup already running for the
    /// same scope is answered as it stands, unless <paramref name="refresh"/> restarts it.
    /// </summary>
    private async Task<PhysicalStartupResult> PreparePhysicalStartupAsync(
        OperatorAccountOwner owner, UserAccountSnapshot current, PhysicalStartupRequest request, bool refresh,
        Guid organization, Guid actor, CancellationToken cancellation)
    {
        // These three are copied together under the gate, so the checks below see one consistent
        // picture.
        NativePhysicalStartupOwner? running;
        OrganizationFileOwner? files;
        NativeHardwareConnectionOwner? hardware;
        lock (accountGate)
        {
            if (stopping) return PhysicalStartupRefused("account_stopping");
            running = physicalStartup;
            files = organizationFiles;
            hardware = hardwareRuntime;
        }
        // A running startup for another mount or layout blocks a prepare. The same scope answers
        // its current snapshot, unless refresh releases it first and a new one is started.
        if (running is not null)
        {
            var scope = running.Scope;
            if (scope.MountId != request.MountId || scope.LayoutId != request.LayoutId)
                return PhysicalStartupRefused("physical_startup_active");
            if (!refresh) return new(true, ProjectPhysicalStartup(running.Snapshot()), null!);
            if (await ReleasePhysicalStartupCoreAsync().ConfigureAwait(false) is { } failure)
                return PhysicalStartupRefused(failure);
        }
        // The file owner must be mounted on the request's mount for this organization.
        if (files is null || files.Snapshot.MountId != request.MountId || files.Snapshot.OrganizationId != organization)
            return PhysicalStartupRefused("organization_mount_changed");
        // The hardware runtime must be captured for the same mount and layout as the request.
        if (hardware is null || hardware.Capture.MountId != request.MountId || hardware.Capture.LayoutId != request.LayoutId)
            return PhysicalStartupRefused("hardware_runtime_unavailable");
        var capture = await files.ReadRuntimeLayoutAsync(request.MountId, request.LayoutId, cancellation)
            .ConfigureAwait(false);
        // A definition revision different from the one the request expects refuses the start, so
        // the startup never runs on a layout the client has not seen.
        if (capture.DefinitionRevision != request.ExpectedDefinitionRevision)
            return PhysicalStartupRefused("physical_startup_changed");
        // The episode named by the request's era code is admitted into the capture before the
        // startup uses it.
        capture = await AdmitEpisodeAsync(owner, current, capture, request.EpisodeEraCode, cancellation)
            .ConfigureAwait(false);
        // The train sync store learns the layout before the startup records its trains there.
        await PrimeDesktopTrainSyncAsync(capture.Definition, organization, cancellation).ConfigureAwait(false);
        // Track power admission comes from the request: a confirmed-off flag admits it as
        // operator-confirmed, otherwise the startup requires power off. Train records go to the
        // desktop sync store through the callback.
        var startup = await NativePhysicalStartupOwner.StartAsync(
            null, capture, hardware, files, authority, actor,
            request.TrackPowerOffConfirmed ? NativePhysicalPowerAdmission.OperatorConfirmedOff
                : NativePhysicalPowerAdmission.RequireOff,
            cancellation,
            (trains, token) => RecordDesktopTrainSyncAsync(organization, request.LayoutId, trains, token))
            .ConfigureAwait(false);
        // Another prepare or a stop may have run during the awaits above, so the new startup is
        // installed only when the state is not stopping and the slot is still empty.
        bool adopted;
        lock (accountGate)
        {
            adopted = !stopping && physicalStartup is null;
            if (adopted)
            {
                physicalStartup = startup;
                // The phone pairing lives with the startup whose grants it hands out.
                phonePairing = new NativePhonePairingOwner(startup, Signer, Version, phonePairingClock);
            }
        }
        // A startup that lost that race is disposed; the reason reports stopping or an already
        // active startup.
        if (!adopted)
        {
            await startup.DisposeAsync().ConfigureAwait(false);
            return PhysicalStartupRefused(stopping ? "account_stopping" : "physical_startup_active");
        }
        // Success projects the newly installed startup's first snapshot.
        return new(true, ProjectPhysicalStartup(startup.Snapshot()), null!);
    }

    /// <summary>
    /// Stops the running physical startup, if any: the field and its phone pairing are cleared
    /// first so no new command reaches it, then both are disposed. Null on success; a disposal
    /// failure is the reason.
    /// </summary>
    private async Task<string?> ReleasePhysicalStartupCoreAsync()
    {
        // Both fields are taken and cleared under the gate, so no later lookup can reach them
        // while they are disposed.
        NativePhysicalStartupOwner? startup;
        NativePhonePairingOwner? pairing;
        lock (accountGate)
        {
            startup = physicalStartup;
            physicalStartup = null;
            pairing = phonePairing;
            phonePairing = null;
        }
        // The pairing is disposed even when no startup was running.
        pairing?.Dispose();
        if (startup is null) return null;
        try
        {
            await startup.DisposeAsync().ConfigureAwait(false);
            return null;
        }
        catch (Exception error) when (IsFileFailure(error) || error is InvalidOperationException)
        {
            // Only the exception's type name is traced; the message goes into the returned reason.
            RuntimeTrace.Write($"physical startup release failed: {error.GetType().Name}");
            return PhysicalStartupReason(error.Message);
        }
    }

    /// <summary>The engine's startup snapshot as the wire carries it.</summary>
    private static PhysicalStartupSnapshot ProjectPhysicalStartup(NativePhysicalStartupSnapshot native)
    {
        // Builds the wire snapshot from a single native snapshot, so every value comes from one
        // state of the startup.
        var world = native.World;
        var definition = native.Definition;
        // ToDictionary throws ArgumentException on a duplicate node id.
        var projection = new PhysicalStartupProjection
        {
            names = definition.Nodes.ToDictionary(row => row.Id, row => row.Name),
            world = world,
        };
        var reset = native.ResetProgress;
        // The unconfirmed count counts the manual turnouts not yet confirmed, and default hold
        // reasons become an empty list. Reset failures are counted in full but listed only up to
        // 20; for example 35 failures give a count of 35 and a list of the first 20.
        return new PhysicalStartupSnapshot(
            native.Scope.MountId, native.Scope.OrganizationId, native.Scope.LayoutId,
            native.Scope.CatalogRevision, native.Scope.DefinitionRevision, native.Scope.RuntimeId,
            native.SessionId, native.Revision, native.Phase, native.OwnsRuntime, native.MovementHeld,
            world.SavedRevision, world.Trains.Count, world.Consists.Count,
            world.ManualTurnouts.Values.Count(row => !row.Confirmed),
            world.OperationalStateStartupPolicy, world.DeviceResetStartupPolicy,
            world.StartupHoldReasons.IsDefault ? [] : world.StartupHoldReasons,
            reset is null
                ? null!
                : new PhysicalStartupResetProgress(reset.ResetId, reset.Trigger, reset.Phase, reset.TotalCommands,
                    reset.CompletedCommands, reset.CurrentDeviceName ?? "", reset.Failures.Length,
                    [.. reset.Failures.Take(20).Select(row => new PhysicalStartupDeviceFailure(row.Name, row.Reason))]),
            native.Reason)
        {
            // Roster, connections, blocks and trains are copied into new collections; blocks come
            // from the definition, trains from the world's consists through the projection.
            Roster = [.. world.AvailableLocomotives.Select(row => new PhysicalStartupLocomotive(row.RollingStockId,
                row.Name, row.RoadName, row.RoadNumber, row.DccAddress, row.Available, row.Reason))],
            Connections = [.. world.OutputConnections.Select(row => new PhysicalStartupConnection(row.ConnectionId, row.Name))],
            Blocks = [.. definition.Blocks.Select(projection.ToBlock)],
            Trains = [.. world.Consists.Values.Select(projection.ToTrain)],
            EndReport = native.EndReport,
            // The model clock the startup's world keeps (the board's clock set reads it back); a released
            // startup's clock no longer advances.
            Clock = world.Clock is { } clock && !native.OwnsRuntime ? clock with { Advancing = false } : world.Clock,
        };
    }
}
