/*
 * Runs guided sensor-calibration passes on a physical train startup and hosts a single simulation
 * session, with all shared state read and written under accountGate. Each calibration request goes
 * through SensorCalibrationAsync, which checks the account, opens an organization operation,
 * confirms the mounted files and hardware, and then runs a step lambda that fills a shared output.
 * Runs are kept in sensorCalibrations, keyed by run id and owner instance. Live steps call the
 * running startup and copy its recording back into the list. Retained entries are finished or
 * cancelled in the list itself under a revision check. Simulation start detaches the old session
 * and publishes a new one with its account only if the slot is still free, and command, dispatch
 * and clock calls require the admitted account to equal that published account.
 */
using System.Collections.Immutable;
using System.Net.WebSockets;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Authentication;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// Looks up the first row with this run id and checks it in a fixed order: same owner instance,
    /// with both the operator and the account user equal to the actor; then account equality; then
    /// organization and mount. Returns null when every check passes, otherwise the first failing
    /// reason word. For example, a run owned by another owner instance on another mount reports
    /// sensor_calibration_control_changed, not organization_mount_changed. entry is assigned
    /// whenever a row is found, even if a later check fails, so callers read it only after a null
    /// result.
    /// </summary>
    string? RequireSensorCalibrationEntry(
        OperatorAccountOwner owner,
        UserAccountSnapshot currentAccount,
        Guid mountId,
        Guid actor,
        Guid runId,
        out RuntimeSensorCalibrationEntry entry)
    {
        lock (accountGate)
        {
            // Only the first row with this run id is considered; later rows with the same id are
            // never examined here.
            var recording = sensorCalibrations.FirstOrDefault(row => row.Recording.RunId == runId);
            if (recording is null)
            {
                entry = null!;
                return "sensor_calibration_run_missing";
            }
            entry = recording;
            // The owner is compared by reference, so a different OperatorAccountOwner instance
            // with equal data is still refused.
            if (!ReferenceEquals(recording.Owner, owner)
                || recording.Recording.OperatorId != actor
                || recording.Account.UserId != actor)
            {
                return "sensor_calibration_control_changed";
            }
            if (recording.Account != currentAccount)
            {
                return "auth_account_changed";
            }
            if (recording.Recording.Scope.OrganizationId != currentAccount.AuthorizedOrganizationId
                || recording.Recording.Scope.MountId != mountId)
            {
                return "organization_mount_changed";
            }
            return null;
        }
    }

    /// <summary>
    /// Completes a retained run inside the list under optimistic concurrency: the stored snapshot
    /// revision must equal expectedRevision. The row is matched by run id, owner instance and
    /// account value.
    /// </summary>
    string? FinishRetainedSensorCalibration(
        RuntimeSensorCalibrationEntry entry,
        long expectedRevision,
        SensorCalibrationOutput output)
    {
        lock (accountGate)
        {
            var index = sensorCalibrations.FindIndex(row =>
                row.Recording.RunId == entry.Recording.RunId
                && ReferenceEquals(row.Owner, entry.Owner)
                && row.Account == entry.Account);
            if (index < 0)
                return "sensor_calibration_run_missing";
            var current = sensorCalibrations[index];
            // On a mismatch the output still receives the current projection, so the caller sees
            // the newer state. For example, expected 4 against stored 5 returns the revision
            // conflict along with a snapshot at revision 5.
            if (current.Recording.Snapshot.Revision != expectedRevision)
            {
                output.Calibration = ProjectSensorCalibration(
                    current.Recording, current.Retained, current.Saved);
                return "sensor_calibration_revision_conflict";
            }
            // The finish time is cut to whole milliseconds and never set before the start: if the
            // clock reads earlier than StartedAtUtc, the start time is used instead.
            var finishedAt = SensorCalibrationStamp(DateTimeOffset.UtcNow);
            if (finishedAt < current.Recording.StartedAtUtc)
                finishedAt = current.Recording.StartedAtUtc;
            var finished = current.Recording.Finish(finishedAt);
            // The with expression swaps only the recording; the Retained and Saved flags carry
            // over unchanged.
            sensorCalibrations[index] = current with { Recording = finished };
            output.Calibration = ProjectSensorCalibration(
                finished, current.Retained, current.Saved);
            return null;
        }
    }

    /// <summary>
    /// Same lookup and revision rule as FinishRetainedSensorCalibration, but the recording is
    /// cancelled and no timestamp is taken.
    /// </summary>
    string? CancelRetainedSensorCalibration(
        RuntimeSensorCalibrationEntry entry,
        long expectedRevision,
        SensorCalibrationOutput output)
    {
        lock (accountGate)
        {
            var index = sensorCalibrations.FindIndex(row =>
                row.Recording.RunId == entry.Recording.RunId
                && ReferenceEquals(row.Owner, entry.Owner)
                && row.Account == entry.Account);
            if (index < 0)
                return "sensor_calibration_run_missing";
            var current = sensorCalibrations[index];
            if (current.Recording.Snapshot.Revision != expectedRevision)
            {
                output.Calibration = ProjectSensorCalibration(
                    current.Recording, current.Retained, current.Saved);
                return "sensor_calibration_revision_conflict";
            }
            var cancelled = current.Recording.Cancel();
            sensorCalibrations[index] = current with { Recording = cancelled };
            output.Calibration = ProjectSensorCalibration(
                cancelled, current.Retained, current.Saved);
            return null;
        }
    }

    /// <summary>
    /// Replaces the recording of the first row that matches by run id and owner instance; unlike
    /// the finish and cancel lookups, the account is not compared. A null saved keeps the row's
    /// current Saved flag. If no row matches, nothing changes and no reason is reported.
    /// </summary>
    void ReplaceSensorCalibrationRecording(
        RuntimeSensorCalibrationEntry entry,
        NativeSensorCalibrationRecording recording,
        bool? saved = null)
    {
        lock (accountGate)
        {
            for (var index = 0; index < sensorCalibrations.Count; index++)
            {
                var existing = sensorCalibrations[index];
                if (existing.Recording.RunId != entry.Recording.RunId
                    || !ReferenceEquals(existing.Owner, entry.Owner))
                    continue;
                sensorCalibrations[index] = existing with
                {
                    Recording = recording,
                    Saved = saved ?? existing.Saved
                };
                return;
            }
        }
    }

    /// <summary>
    /// Returns null when no running startup matches the recording's scope, session and train.
    /// Callers treat that null as "not live": Read renders from the record, and
    /// LiveSensorCalibrationStep reports sensor_calibration_released.
    /// </summary>
    NativePhysicalStartupOwner? FindLiveSensorCalibrationOwner(
        NativeSensorCalibrationRecording recording)
    {
        // A fresh activation revision is a live hardware receipt. Startup
        // identifies the retained train; transport and line cannot be fabricated.
        return FindPhysicalControl(new PhysicalControlRequest(
            new PhysicalStartupRequest(
                recording.Scope.MountId,
                recording.Scope.LayoutId,
                recording.Scope.CatalogRevision,
                recording.Scope.DefinitionRevision,
                recording.Scope.RuntimeId,
                recording.SessionId),
            recording.TrainId));
    }

    /// <summary>
    /// Field order mirrors ProjectSensorCalibrationDetector, which maps a native address back to
    /// the request type.
    /// </summary>
    private static SensorAddress NativeSensorDetector(SensorCalibrationDetector detector)
    {
        // Reuse the native value object ordering and finite-number limits.
        return new NativeSensorCalibrationAddress(
            detector.ConnectionId,
            detector.NumericAddress,
            detector.Protocol,
            detector.NodeId,
            detector.SymbolicAddress).ToAddress();
    }

    /// <summary>
    /// Truncates to millisecond precision and returns a zero offset. For example, 12:00:00.1234567
    /// becomes 12:00:00.123.
    /// </summary>
    private static DateTimeOffset SensorCalibrationStamp(DateTimeOffset value)
        => DateTimeOffset.FromUnixTimeMilliseconds(value.ToUnixTimeMilliseconds());

    /// <summary>
    /// Builds the wire snapshot from a recording plus the retained and saved flags the list holds
    /// for it.
    /// </summary>
    private static SensorCalibrationSnapshot ProjectSensorCalibration(
        NativeSensorCalibrationRecording recording,
        bool retained,
        bool saved)
    {
        var source = recording.Snapshot;
        var evidence = source.Evidence;
        var binding = recording.OriginalBinding;
        // A default ImmutableArray would throw when enumerated, so both default and empty map to
        // Empty. Otherwise at most the first six accepted passes are kept, in order; eight passes
        // yield the first six.
        var passes = source.AcceptedPasses.IsDefaultOrEmpty
            ? ImmutableArray<SensorCalibrationPass>.Empty
            : source.AcceptedPasses.Take(6).Select(ProjectSensorCalibrationPass).ToArray()
                .ToImmutableArray();
        // With no armed command, the speed step and direction in the snapshot are both null.
        var armed = source.ArmedCommand?.Command;
        // The completion time and the evidence flag both come from Evidence, so a run without
        // evidence reports no completion time and false.
        return new SensorCalibrationSnapshot(
            new SensorCalibrationScope(
                recording.Scope.MountId,
                recording.Scope.OrganizationId,
                recording.Scope.LayoutId,
                recording.Scope.CatalogRevision,
                recording.Scope.DefinitionRevision,
                recording.Scope.RuntimeId,
                recording.SessionId,
                recording.TrainId,
                binding.LocomotiveId,
                recording.OperatorId),
            recording.RunId,
            source.Revision,
            source.Status,
            SensorCalibrationReason(source.Reason),
            ProjectSensorCalibrationDetector(recording.FirstDetector),
            ProjectSensorCalibrationDetector(recording.SecondDetector),
            recording.DistanceMm,
            binding.ScaleRatio,
            binding.MetadataDigest,
            recording.StartedAtUtc,
            evidence?.CompletedAtUtc,
            "host-transport-receipt",
            source.Pending,
            source.StartObserved,
            armed?.SpeedStep,
            armed?.Forward,
            passes,
            evidence is not null,
            retained,
            saved);
    }

    /// <summary>
    /// Accepted passes are taken to carry a speed step. A missing direction is reported as false.
    /// </summary>
    private static SensorCalibrationPass ProjectSensorCalibrationPass(
        NativeSensorCalibrationPass pass)
    {
        var command = pass.Command.Command;
        return new SensorCalibrationPass(
            pass.CaptureId,
            command.SpeedStep!.Value,
            command.Forward ?? false,
            pass.Measurement.DistanceMm,
            pass.Measurement.ElapsedSeconds);
    }

    /// <summary>
    /// Inverse of NativeSensorDetector: it copies the same five fields back into the request-side
    /// detector type.
    /// </summary>
    private static SensorCalibrationDetector ProjectSensorCalibrationDetector(
        NativeSensorCalibrationAddress address)
        => new(
            address.ConnectionId,
            address.NumericAddress,
            address.Protocol,
            address.NodeId,
            address.SymbolicAddress);

    /// <summary>
    /// Null stays null. A reason that already starts with sensor_calibration_ is returned
    /// unchanged, and any other reason is mapped by PhysicalStartupReason.
    /// </summary>
    private static string? SensorCalibrationReason(string? reason)
    {
        if (reason is null)
            return null;
        return reason.StartsWith("sensor_calibration_", StringComparison.Ordinal)
            ? reason
            : PhysicalStartupReason(reason);
    }

    /// <summary>
    /// An exception message with the sensor_calibration_ prefix becomes the reason word as is; any
    /// other message is mapped by LocomotiveSpeedProfileFailure.
    /// </summary>
    private static string SensorCalibrationFailure(Exception error)
        => error.Message.StartsWith("sensor_calibration_", StringComparison.Ordinal)
            ? error.Message
            : LocomotiveSpeedProfileFailure(error);

    /// <summary>
    /// The frame every sensor-calibration step runs in: a locally operating account equal to the
    /// one the route captured, an organization operation on the mounted files of the request's
    /// mount (idle when <paramref name="requireIdleFiles"/>), and the hardware runtime present when
    /// <paramref name="holdHardware"/>. The step fills the output, also on a refusal.
    /// </summary>
    private async Task<SensorCalibrationResult> SensorCalibrationAsync(
        OperatorAccountOwner owner,
        Guid mountId,
        UserAccountSnapshot requestAccount,
        CancellationToken token,
        bool holdHardware,
        bool requireIdleFiles,
        Func<UserAccountSnapshot, Guid, OrganizationFileOwner, SensorCalibrationOutput, Task<string?>> step)
    {
        // Before any operation opens, the owner's live account must operate locally, have an
        // authorized organization and have a non-empty user id. The pattern match also captures
        // organization and actor for the step.
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account) || account.AuthorizedOrganizationId is not { } organization
            || account.UserId is not { } actor || actor == Guid.Empty)
            return SensorCalibrationRefused(account, "auth_required");
        // The account captured when the route admitted the request must still equal the live one.
        if (account != requestAccount) return SensorCalibrationRefused(account, "auth_account_changed");
        // The step and this method share one output object. A step may fill it even when it
        // refuses, for example on a revision conflict.
        var output = new SensorCalibrationOutput();
        var operation = await owner.RunOrganizationOperationAsync(organization, async current =>
        {
            OrganizationFileOwner? files;
            NativeHardwareConnectionOwner? hardware;
            // Files and hardware are read in one lock section so they describe the same moment.
            // While stopping, the files read as unavailable.
            lock (accountGate)
            {
                files = stopping ? null : organizationFiles;
                hardware = hardwareRuntime;
            }
            if (files is null) return "organization_files_unavailable";
            var snapshot = files.Snapshot;
            // The mounted files must still belong to the request's mount and to the account's
            // organization.
            if (snapshot.MountId != mountId || snapshot.OrganizationId != organization)
                return "organization_mount_changed";
            // Only Begin and Save demand idle files; a changing or stopping file session refuses
            // them.
            if (requireIdleFiles && (snapshot.IsChanging || snapshot.IsStopping)) return "organization_session_active";
            // Only Begin and Arm need the hardware runtime present.
            if (holdHardware && hardware is null) return "physical_startup_changed";
            // File, argument and invalid-operation failures from the step become reason words
            // through SensorCalibrationFailure; any other exception leaves the operation uncaught
            // here.
            try
            {
                return await step(current, actor, files, output).ConfigureAwait(false);
            }
            catch (Exception error) when (IsFileFailure(error) || error is ArgumentException or InvalidOperationException)
            {
                return SensorCalibrationFailure(error);
            }
        }, token, account).ConfigureAwait(false);
        // Calibration is still null if the step failed before projecting. The fifth result
        // argument is always null on this path.
        return new SensorCalibrationResult(operation.Success, operation.Account,
            ObserveOrganizationFiles(operation.Account), output.Calibration!, null!, operation.ErrorMessage);
    }

    /// <summary>
    /// A refusal that happens before the operation opens reports an empty files snapshot and no
    /// calibration.
    /// </summary>
    private static SensorCalibrationResult SensorCalibrationRefused(UserAccountSnapshot account, string reason) =>
        new(false, account, OrganizationFilesSnapshot.Empty, null!, null!, reason);

    /// <summary>
    /// Starts a guided run on the physical startup the request names and retains its recording
    /// for this owner and account, so later steps find it even after the startup is gone.
    /// </summary>
    internal Task<SensorCalibrationResult> BeginSensorCalibrationAsync(
        OperatorAccountOwner owner, BeginSensorCalibrationRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => SensorCalibrationAsync(owner, request.Startup.MountId, requestAccount, token,
            true, true, async (currentAccount, actor, _, output) =>
        {
            // The work object carries state, request and owner so its MatchesActiveRun and
            // MatchesRun predicates can test list rows.
            var work = new SensorCalibrationWork { state = this, request = request, owner = owner };
            // A row that satisfies MatchesActiveRun refuses the start with
            // sensor_calibration_run_exists.
            lock (accountGate)
                if (sensorCalibrations.Any(work.MatchesActiveRun)) return "sensor_calibration_run_exists";
            // The startup named by the request must be running and belong to the account's current
            // organization.
            var startup = FindPhysicalControl(new PhysicalControlRequest(request.Startup, request.TrainId));
            if (startup is null) return "physical_startup_changed";
            if (startup.Scope.OrganizationId != currentAccount.AuthorizedOrganizationId) return "organization_mount_changed";
            // Starts the run on the hardware, then captures its recording. The recording must
            // carry the requested run id, or the start reports sensor_calibration_run_missing.
            await startup.BeginSensorCalibrationAsync(request.RunId, actor, request.TrainId,
                NativeSensorDetector(request.FirstDetector), NativeSensorDetector(request.SecondDetector),
                request.DistanceMm, token).ConfigureAwait(false);
            if (startup.CaptureSensorCalibrationRecording() is not { } recording || recording.RunId != request.RunId)
                return "sensor_calibration_run_missing";
            // Rows matching MatchesRun are removed before the new entry is added. The new entry
            // stores the current account for later equality checks and starts live and unsaved.
            lock (accountGate)
            {
                sensorCalibrations.RemoveAll(work.MatchesRun);
                sensorCalibrations.Add(new RuntimeSensorCalibrationEntry(owner, currentAccount, recording, false, false));
            }
            output.Calibration = ProjectSensorCalibration(recording, false, false);
            return null;
        });

    /// <summary>
    /// Arm needs hardware but not idle files. The arm call's return value is discarded by
    /// LiveSensorCalibrationStep, and the output comes from the recording captured afterwards.
    /// </summary>
    internal Task<SensorCalibrationResult> ArmSensorCalibrationAsync(
        OperatorAccountOwner owner, ArmSensorCalibrationRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => SensorCalibrationAsync(owner, request.MountId, requestAccount, token,
            true, false, (currentAccount, actor, _, output) => Task.FromResult(
                LiveSensorCalibrationStep(owner, currentAccount, request.MountId, actor, request.RunId, output,
                    live => live.ArmSensorCalibration(request.RunId, actor, request.StartAtFirst, request.ExpectedRevision))));

    internal Task<SensorCalibrationResult> ReadSensorCalibrationAsync(
        OperatorAccountOwner owner, ReadSensorCalibrationRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => SensorCalibrationAsync(owner, request.MountId, requestAccount, token,
            false, false, (currentAccount, actor, _, output) =>
        {
            // Any failed ownership, account or mount check is returned as the reason before
            // anything is rendered.
            if (RequireSensorCalibrationEntry(owner, currentAccount, request.MountId, actor, request.RunId,
                    out var entry) is { } failure) return Task.FromResult<string?>(failure);
            // A retained or finished run is rendered from its record; the receiver need not be
            // online to show it.
            if (entry.Retained || FindLiveSensorCalibrationOwner(entry.Recording) is null)
            {
                output.Calibration = ProjectSensorCalibration(entry.Recording, entry.Retained, entry.Saved);
                return Task.FromResult<string?>(null);
            }
            // For a live run, the read refreshes the stored recording from the startup before
            // projecting it.
            return Task.FromResult(LiveSensorCalibrationStep(owner, currentAccount, request.MountId, actor,
                request.RunId, output, live => live.ReadSensorCalibration(request.RunId, actor)));
        });

    /// <summary>
    /// Finish takes two paths. A retained run is finished in the list under its revision check. A
    /// live run is finished on the startup, and retain: true then marks the entry retained, so
    /// later steps take the retained paths.
    /// </summary>
    internal Task<SensorCalibrationResult> FinishSensorCalibrationAsync(
        OperatorAccountOwner owner, FinishSensorCalibrationRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => SensorCalibrationAsync(owner, request.MountId, requestAccount, token,
            false, false, (currentAccount, actor, _, output) =>
        {
            if (RequireSensorCalibrationEntry(owner, currentAccount, request.MountId, actor, request.RunId,
                    out var entry) is { } failure) return Task.FromResult<string?>(failure);
            if (entry.Retained)
                return Task.FromResult(FinishRetainedSensorCalibration(entry, request.ExpectedRevision, output));
            return Task.FromResult(LiveSensorCalibrationStep(owner, currentAccount, request.MountId, actor,
                request.RunId, output, live =>
                {
                    live.FinishSensorCalibration(request.RunId, actor, request.ExpectedRevision);
                    return null;
                }, retain: true));
        });

    /// <summary>
    /// Cancel splits the same way, but the live path does not set retain, so a live run cancelled
    /// on its startup keeps an unretained entry.
    /// </summary>
    internal Task<SensorCalibrationResult> CancelSensorCalibrationAsync(
        OperatorAccountOwner owner, CancelSensorCalibrationRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => SensorCalibrationAsync(owner, request.MountId, requestAccount, token,
            false, false, (currentAccount, actor, _, output) =>
        {
            if (RequireSensorCalibrationEntry(owner, currentAccount, request.MountId, actor, request.RunId,
                    out var entry) is { } failure) return Task.FromResult<string?>(failure);
            if (entry.Retained)
                return Task.FromResult(CancelRetainedSensorCalibration(entry, request.ExpectedRevision, output));
            return Task.FromResult(LiveSensorCalibrationStep(owner, currentAccount, request.MountId, actor,
                request.RunId, output, live => live.CancelSensorCalibration(request.RunId, actor, request.ExpectedRevision)));
        });

    /// <summary>
    /// Writes a finished run's evidence into the locomotive's speed library under the request's
    /// name; the run stays retained and is marked saved.
    /// </summary>
    internal Task<SensorCalibrationResult> SaveSensorCalibrationAsync(
        OperatorAccountOwner owner, SaveSensorCalibrationRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => SensorCalibrationAsync(owner, request.MountId, requestAccount, token,
            false, true, async (currentAccount, actor, files, output) =>
        {
            // Save requires idle files. Its ownership and mount checks match the other steps.
            if (RequireSensorCalibrationEntry(owner, currentAccount, request.MountId, actor, request.RunId,
                    out var entry) is { } failure) return failure;
            // Evidence exists only on a finished run, so an unfinished run cannot be saved.
            if (entry.Recording.Snapshot.Evidence is not { } evidence) return "sensor_calibration_not_finished";
            // Saving an already saved run writes nothing and returns the current projection, so
            // repeating Save is harmless.
            if (entry.Saved)
            {
                output.Calibration = ProjectSensorCalibration(entry.Recording, entry.Retained, true);
                return null;
            }
            // The write carries the expected catalog and library revisions. If it throws a file,
            // argument or invalid-operation failure, SensorCalibrationAsync turns that into the
            // reason, and the entry stays unsaved.
            await files.SaveLocomotiveSensorCalibrationAsync(request.MountId, evidence, request.Name,
                request.ExpectedCatalogRevision, request.ExpectedLibraryRevision, actor, token).ConfigureAwait(false);
            // Keeps the same recording and only sets Saved to true.
            ReplaceSensorCalibrationRecording(entry, entry.Recording, true);
            output.Calibration = ProjectSensorCalibration(entry.Recording, entry.Retained, true);
            return null;
        });

    /// <summary>
    /// One step on the live run: the entry must still be this owner's and account's, its startup
    /// must still run; the step's recording replaces the retained one and is projected. With
    /// <paramref name="retain"/> the entry becomes retained (the run left the live receiver).
    /// </summary>
    private string? LiveSensorCalibrationStep(
        OperatorAccountOwner owner, UserAccountSnapshot currentAccount, Guid mountId, Guid actor, Guid runId,
        SensorCalibrationOutput output, Func<NativePhysicalStartupOwner, object?> step, bool retain = false)
    {
        // The entry is checked again here, because this method is reached both directly from Arm
        // and after the callers' own checks.
        if (RequireSensorCalibrationEntry(owner, currentAccount, mountId, actor, runId, out var entry) is { } failure)
            return failure;
        // No running startup for the recording means the live run has been released.
        if (FindLiveSensorCalibrationOwner(entry.Recording) is not { } live) return "sensor_calibration_released";
        // The step's return value is ignored. An exception it throws propagates to
        // SensorCalibrationAsync's catch.
        step(live);
        if (live.CaptureSensorCalibrationRecording() is not { } recording || recording.RunId != runId)
            return "sensor_calibration_run_missing";
        // The saved argument is omitted, so the stored Saved flag is kept.
        ReplaceSensorCalibrationRecording(entry, recording);
        if (retain)
        {
            lock (accountGate)
            {
                // Setting Retained is a separate lock section that matches by run id and owner
                // instance; if the row has vanished meanwhile, nothing is marked.
                var index = sensorCalibrations.FindIndex(row =>
                    row.Recording.RunId == runId && ReferenceEquals(row.Owner, owner));
                if (index >= 0) sensorCalibrations[index] = sensorCalibrations[index] with { Retained = true };
            }
        }
        // entry is the copy taken before the step, so its Retained value is combined with retain
        // to report the state just written.
        output.Calibration = ProjectSensorCalibration(recording, retain || entry.Retained, entry.Saved);
        return null;
    }


    /// <summary>
    /// True only when a session is published and reports that it blocks file changes; the read
    /// happens under the gate.
    /// </summary>
    bool SimulationBlocksFileChange
    {
        get { lock (accountGate) return simulation?.BlocksFileChange == true; }
    }

    /// <summary>
    /// Returns a snapshot only to a locally operating account equal to the one that started the
    /// session. The capture runs outside the lock, and the rule notifications are selected by the
    /// observer's user id.
    /// </summary>
    internal SimulationSessionSnapshot? ObserveSimulation(UserAccountSnapshot observed)
    {
        OrganizationSimulationSession? session;
        lock (accountGate)
        {
            if (!UserAccountOperating.OperatesLocally(observed) || observed != simulationAccount)
                return null;
            session = simulation;
        }
        return session is null
            ? null
            : session.Capture() with
            {
                RuleNotifications = session.NotificationSnapshot(observed.UserId)
            };
    }

    /// <summary>
    /// A plain start passes no recovery choice, so the scope text reads "start".
    /// </summary>
    internal Task<UserAccountResult> StartSimulationAsync(
        OperatorAccountOwner owner,
        StartSimulationSessionRequest request,
        CancellationToken cancellationToken,
        UserAccountSnapshot? requestAccount)
        => StartSimulationCoreAsync(
            owner,
            request,
            recoveryChoice: null,
            cancellationToken,
            requestAccount);

    private Task<UserAccountResult> StartSimulationCoreAsync(
        OperatorAccountOwner owner,
        StartSimulationSessionRequest request,
        OrganizationSimulationRecoveryChoice? recoveryChoice,
        CancellationToken cancellationToken,
        UserAccountSnapshot? requestAccount = null)
    {
        // Like every authenticated mutation, the account captured at request
        // admission is checked again by the owner under its mutation gate.
        var captured = owner.Snapshot;
        // The live account must operate locally, be authorized for the request's organization, and
        // equal the account captured at request admission.
        if (!UserAccountOperating.OperatesLocally(captured)
            || captured.AuthorizedOrganizationId != request.OrganizationId
            || captured != requestAccount)
            return Task.FromResult(new UserAccountResult(
                false,
                captured,
                "auth_account_changed"));
        // The last two arguments give the operation the captured account and a readable scope text
        // built by SimulationStartScope.
        return owner.RunOrganizationOperationAsync(
            request.OrganizationId,
            async admitted =>
            {
                OrganizationSimulationSession? previous;
                OrganizationFileOwner? files;
                // The old session is detached under the gate before any await. While the new
                // session starts, no simulation is published, so commands in that window see
                // simulation_session_changed.
                lock (accountGate)
                {
                    previous = simulation;
                    simulation = null;
                    simulationAccount = null;
                    files = stopping ? null : organizationFiles;
                }
                // The detached session is disposed outside the lock. Even if the mount check below
                // then fails, the old session stays gone.
                if (previous is not null)
                    await previous.DisposeAsync().ConfigureAwait(false);
                // Mounted files must exist and still match the request's mount and organization.
                if (files is null || files.Snapshot.MountId != request.MountId
                    || files.Snapshot.OrganizationId != request.OrganizationId)
                    return "organization_mount_changed";
                OrganizationSimulationSession? next = null;
                // The catch passes an exception message through only as a reason word: 1 to 128
                // lowercase letters, digits or underscores. A message with spaces or capitals
                // becomes simulation_start_failed, and any session already built is disposed
                // first.
                try
                {
                    // A layout whose definition revision differs from the one the request named
                    // refuses the start.
                    var capture = await files.ReadRuntimeLayoutAsync(request.MountId, request.LayoutId, cancellationToken)
                        .ConfigureAwait(false);
                    if (capture.DefinitionRevision != request.DefinitionRevision)
                        return "simulation_scope_changed";
                    capture = await AdmitEpisodeAsync(owner, admitted, capture, request.EpisodeEraCode, cancellationToken)
                        .ConfigureAwait(false);
                    // The train sync store learns the layout before the session records its trains there.
                    await PrimeDesktopTrainSyncAsync(capture.Definition, request.OrganizationId, cancellationToken)
                        .ConfigureAwait(false);
                    // The predicate is evaluated by the session later. It reports false once the
                    // host is stopping or the files move to another mount or organization. A
                    // missing user id is passed as Guid.Empty.
                    next = OrganizationSimulationSession.Start(
                        capture,
                        files,
                        authority,
                        admitted.UserId ?? Guid.Empty,
                        request.Profile,
                        recoveryChoice,
                        () => !stopping && files.Snapshot.MountId == request.MountId
                            && files.Snapshot.OrganizationId == request.OrganizationId,
                        (trains, token) => RecordDesktopTrainSyncAsync(
                            request.OrganizationId, request.LayoutId, trains, token));
                    // Adoption requires three things: the host is not stopping, the owner still
                    // holds the admitted account, and no other start has published a session.
                    bool adopted;
                    lock (accountGate)
                    {
                        // End/start and physical mutations serialize at the
                        // account gate. An abandoned start must not replace a
                        // newer scenario.
                        adopted = !stopping && owner.Snapshot == admitted && simulation is null;
                        if (adopted)
                        {
                            simulation = next;
                            simulationAccount = admitted;
                        }
                    }
                    // A start that loses adoption disposes its own session and reports the account
                    // change.
                    if (!adopted)
                    {
                        await next.DisposeAsync().ConfigureAwait(false);
                        next = null;
                        return "auth_account_changed";
                    }
                    return null;
                }
                catch (Exception error) when (IsFileFailure(error)
                    || error is InvalidOperationException or ArgumentException)
                {
                    // Scenario, persistence, or episode-load failures leave no session behind.
                    if (next is not null)
                        await next.DisposeAsync().ConfigureAwait(false);
                    // Reason words pass through; a thrown sentence never crosses the wire.
                    return error.Message is { Length: > 0 and <= 128 } word
                        && word.All(static character => character is '_' or (>= 'a' and <= 'z') or (>= '0' and <= '9'))
                            ? word
                            : "simulation_start_failed";
                }
            },
            cancellationToken,
            captured,
            SimulationStartScope(request, recoveryChoice));
    }

    /// <summary>
    /// Builds the operation's scope text. For example, no recovery choice and the OperatingSession
    /// profile give "simulation start operating-session layout" followed by the layout id in D
    /// format; any other profile reads arcade.
    /// </summary>
    private static string SimulationStartScope(
        StartSimulationSessionRequest request,
        OrganizationSimulationRecoveryChoice? recoveryChoice)
    {
        var action = recoveryChoice is null ? "start" : "start-fresh";
        var profile = request.Profile == "OperatingSession"
            ? "operating-session"
            : "arcade";
        return $"simulation {action} {profile} layout {request.LayoutId:D}";
    }

    internal async Task<UserAccountResult> CommandSimulationAsync(
        OperatorAccountOwner owner,
        SimulationSessionCommand command,
        CancellationToken cancellationToken)
    {
        UserAccountSnapshot captured = owner.Snapshot;
        // Commands need a locally operating account with an authorized organization, otherwise
        // auth_required.
        if (!UserAccountOperating.OperatesLocally(captured)
            || captured.AuthorizedOrganizationId is null)
            return new UserAccountResult(false, captured, "auth_required");
        // Set inside the operation when an end command succeeds, and used after the operation has
        // completed.
        OrganizationSimulationSession? ended = null;
        UserAccountResult result = await owner.RunOrganizationOperationAsync(
            captured.AuthorizedOrganizationId.Value,
            async admitted =>
            {
                OrganizationSimulationSession? current;
                lock (accountGate)
                {
                    current = simulation;
                    // The admitted account must equal the account the session was published for,
                    // and a session must exist.
                    if (admitted != simulationAccount || current is null)
                        return "simulation_session_changed";
                }
                // Refreshing an episode needs a selected episode, mounted files and a matching
                // session id; otherwise it reports episode_runtime_unavailable.
                if (command.Action == "refresh-episode")
                {
                    var selected = current.Capture().Episode;
                    OrganizationFileOwner? files;
                    lock (accountGate) files = organizationFiles;
                    if (selected is null || files is null || command.SessionId != current.Capture().SessionId)
                        return "episode_runtime_unavailable";
                    // The layout is reread and the episode admitted again with the same era code.
                    // An InvalidDataException message is returned as the reason.
                    try
                    {
                        var runtime = await files.ReadRuntimeLayoutAsync(current.Capture().MountId, selected.LayoutId).ConfigureAwait(false);
                        runtime = await AdmitEpisodeAsync(owner, admitted, runtime, selected.Context.Episode.EraCode).ConfigureAwait(false);
                        // The account is compared again after the awaits, before the session is
                        // changed.
                        return admitted != owner.Snapshot
                            ? "auth_account_changed"
                            : await current.RefreshEpisodeAsync(runtime.Episode).ConfigureAwait(false);
                    }
                    catch (InvalidDataException error) { return error.Message; }
                }
                // Every other action goes to the session. Only a successful end is remembered for
                // draining.
                var failure = await current.CommandAsync(command).ConfigureAwait(false);
                if (failure is null && command.Action == "end") ended = current;
                return failure;
            },
            cancellationToken,
            captured).ConfigureAwait(false);
        // Draining runs after the operation, and only when the end succeeded, the account did not
        // change, and the files are still on the ended session's mount.
        if (result.Success && ended is not null && result.Account == captured)
        {
            OrganizationFileOwner? files;
            lock (accountGate) files = organizationFiles;
            var closed = ended.Capture();
            if (files?.Snapshot.MountId == closed.MountId)
                await TryDrainSwitchThrowCountsAsync(
                    owner, files, closed.MountId, closed.LayoutId, captured, cancellationToken).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// Hardware is closed first; if that returns a message, the message is returned and the
    /// simulation is left untouched. Otherwise the session's close result is returned, and the
    /// simulation field is not cleared here.
    /// </summary>
    internal async Task<string?> CloseSimulationForAccountChangeAsync()
    {
        var communication = await CloseHardwareForAccountChangeAsync().ConfigureAwait(false);
        if (communication is not null)
            return communication;
        OrganizationSimulationSession? previous;
        lock (accountGate) previous = simulation;
        return previous is null ? null : await previous.CloseAsync().ConfigureAwait(false);
    }

    internal Task<UserAccountResult> DispatchSimulationAsync(
        OperatorAccountOwner owner,
        SimulationDispatchCommand command,
        CancellationToken cancellationToken)
    {
        // Same admission rules as CommandSimulationAsync; the dispatch result is the session's own
        // reason or null.
        var captured = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(captured)
            || captured.AuthorizedOrganizationId is null)
            return Task.FromResult(new UserAccountResult(
                false,
                captured,
                "auth_required"));
        return owner.RunOrganizationOperationAsync(
            captured.AuthorizedOrganizationId.Value,
            async admitted =>
            {
                OrganizationSimulationSession? current;
                lock (accountGate)
                {
                    current = simulation;
                    if (admitted != simulationAccount || current is null)
                        return "simulation_session_changed";
                }
                return await current.DispatchAsync(command).ConfigureAwait(false);
            },
            cancellationToken,
            captured);
    }

    /// <summary>
    /// Disposes the published session outside the lock without clearing the simulation field.
    /// </summary>
    private async Task ReleaseSimulationAsync()
    {
        OrganizationSimulationSession? current;
        lock (accountGate) current = simulation;
        if (current is not null) await current.DisposeAsync().ConfigureAwait(false);
    }

    internal Task<UserAccountResult> ClockSimulationAsync(
        OperatorAccountOwner owner,
        SimulationClockCommand command,
        CancellationToken cancellationToken)
    {
        // Same admission rules as dispatch; clock commands go to the published session only if it
        // still belongs to the admitted account.
        var captured = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(captured)
            || captured.AuthorizedOrganizationId is null)
            return Task.FromResult(new UserAccountResult(
                false,
                captured,
                "auth_required"));
        return owner.RunOrganizationOperationAsync(
            captured.AuthorizedOrganizationId.Value,
            async admitted =>
            {
                OrganizationSimulationSession? current;
                lock (accountGate)
                {
                    current = simulation;
                    if (admitted != simulationAccount || current is null)
                        return "simulation_session_changed";
                }
                return await current.ClockAsync(command).ConfigureAwait(false);
            },
            cancellationToken,
            captured);
    }








}
