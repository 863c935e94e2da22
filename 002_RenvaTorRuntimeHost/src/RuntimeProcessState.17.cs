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
    private sealed partial class lr
    {
        internal async Task<string> ExecuteAsync(UserAccountSnapshot currentAccount)
        {
            // The account check is a delegate so the startup can call it again after each await;
            // it returns null while the signed-in snapshot is unchanged and "auth_account_changed"
            // otherwise.
            string? AccountChanged() => owner.Snapshot == currentAccount ? null : "auth_account_changed";

            try
            {
                // The startup is looked up again for each request rather than held, so a startup
                // that was replaced or stopped between admission and execution reports
                // "physical_startup_changed".
                var startup = cml.FindPhysicalControl(request);
                if (startup is null)
                {
                    return "physical_startup_changed";
                }

                // The startup may now serve another organization after a remount; running the
                // command against it would act on the wrong organization's trains.
                if (startup.Scope.OrganizationId != organization)
                {
                    return "organization_mount_changed";
                }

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

                // The returned control is projected for this actor, first as a restricted observer
                // and then as a notification recipient, before it reaches the caller.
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

                // A null error message means success; any other value is the reason code handed
                // back to the caller.
                return result.ErrorMessage;
            }
            catch (Exception ex) when (IsFileFailure(ex) || ex is ArgumentException)
            {
                return PhysicalStartupReason(ex.Message);
            }
        }
    }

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
            // The account check is re-run by the startup between steps, so a sign-out part way
            // through a schedule change stops it with "auth_account_changed".
            string? AccountChanged() => owner.Snapshot == currentAccount ? null : "auth_account_changed";

            try
            {
                // The lookup here is built from request.Startup alone, so a schedule request finds
                // its startup without a separate control request.
                var startup = state.FindPhysicalControl(
                    new PhysicalControlRequest(request.Startup, null, null, null, true, false));
                if (startup is null)
                {
                    return "physical_startup_changed";
                }

                if (startup.Scope.OrganizationId != organization)
                {
                    return "organization_mount_changed";
                }

                if (path == "/api/v1/organization-files/physical-schedules/start")
                {
                    result = await startup.StartScheduleAsync(request, actor, AccountChanged, cancellation, null).ConfigureAwait(false);
                }
                else if (path == "/api/v1/organization-files/physical-schedules/run-to")
                {
                    result = await startup.RunToScheduleAsync(request, actor, AccountChanged, cancellation).ConfigureAwait(false);
                }
                else
                {
                    // Every path other than start and run-to is handled as a schedule change, so
                    // the path string itself tells the startup which change to make.
                    result = await startup.ChangeScheduleAsync(request, path, actor, cancellation, null).ConfigureAwait(false);
                }

                var schedules = result.Schedules;
                // A non-null schedule list that falls outside the requested scope is replaced with
                // a failure, so the caller never sees schedules from a different startup or
                // organization.
                if (schedules is not null && !PhysicalScheduleScope(schedules, request))
                {
                    result = new PhysicalScheduleResult(false, null, "physical_schedule_changed");
                }

                return result.ErrorMessage;
            }
            catch (Exception ex) when (IsFileFailure(ex) || ex is ArgumentException)
            {
                return PhysicalStartupReason(ex.Message);
            }
        }
    }

    private sealed class PhysicalStartupProjection
    {
        public Dictionary<Guid, string> names;
        public NativePhysicalWorldSnapshot world;

        /// <summary>
        /// Missing or blank names fall back to "Block" after clipping, so every block shown has a
        /// label.
        /// </summary>
        internal PhysicalStartupBlock ToBlock(BlockOccupancyDefinition row)
        {
            return new PhysicalStartupBlock(
                row.BlockId,
                ClipPhysicalName(names.GetValueOrDefault(row.BlockId)) ?? "Block");
        }

        internal PhysicalStartupTrain ToTrain(NativeWorldConsist row)
        {
            var definition = row.Binding.Definition;
            // A train with no entry in the world snapshot has a null placement, and then it is
            // reported as facing forward and commanded forward with no occupied blocks.
            var placement = world.Trains.GetValueOrDefault(definition.TrainId)?.Placement;
            return new PhysicalStartupTrain(
                definition.TrainId,
                ClipPhysicalName(definition.TrainName) ?? "Train",
                placement?.CurrentBlockId,
                placement?.OccupiedBlockIds ?? ImmutableArray<Guid>.Empty,
                placement is null || placement.Facing != default,
                placement?.ForwardCommanded ?? true,
                definition.OutputConnectionId);
        }
    }

    private sealed class ReturnExportWork
    {
        public RuntimeProcessState state;
        public Guid organization;
        public ExportForUploadRequest request;
        public DriverUsageForReturn usage;
        public int sessions;
    }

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
            string? AccountChanged() => owner.Snapshot == account ? null : "auth_account_changed";

            // Only this path goes to the physical startup; every other triage path goes to the
            // simulation session.
            if (path == "/api/v1/organization-files/physical-control/notifications/triage")
            {
                NativePhysicalStartupOwner startup;
                // The field is read under accountGate so that a startup swapped by another thread
                // is seen whole, but the await below runs outside the lock.
                lock (state.accountGate)
                {
                    startup = state.physicalStartup;
                }

                if (startup is null)
                {
                    return "physical_startup_changed";
                }

                result = await startup.TriageNotificationsAsync(request, actor, AccountChanged, cancellation).ConfigureAwait(false);
            }
            else
            {
                OrganizationSimulationSession session;
                lock (state.accountGate)
                {
                    session = state.simulation;
                }

                if (session is null)
                {
                    return "simulation_session_changed";
                }

                result = await session.TriageNotificationsAsync(request, actor, AccountChanged, cancellation).ConfigureAwait(false);
            }

            return result.ErrorMessage;
        }
    }

    private sealed class SensorCalibrationWork
    {
        public RuntimeProcessState state;
        public BeginSensorCalibrationRequest request;
        public OperatorAccountOwner owner;

        /// <summary>
        /// MatchesRun and MatchesActiveRun use the same test, a run id equal to the requested one.
        /// </summary>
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
        public Func<UserAccountSnapshot, Guid, OrganizationFileOwner, SensorCalibrationOutput, Task<string>> work;
        public Guid actor;
        public SensorCalibrationOutput output;
    }

    private sealed class SimulationCompositionWork
    {
        public RuntimeProcessState state;
        public SimulationCompositionCommand command;
        public TrainCompositionSnapshot composition;

        internal async Task<string> ExecuteAsync(UserAccountSnapshot admitted)
        {
            OrganizationSimulationSession session;
            // The session and its admitted account are read together under the lock, so a session
            // restarted for another account is refused before any composition change.
            lock (state.accountGate)
            {
                session = state.simulation;
                if (admitted != state.simulationAccount || session is null)
                {
                    return "simulation_session_changed";
                }
            }

            var (error, snapshot) = await session.CompositionAsync(command).ConfigureAwait(false);
            // The snapshot is stored even when an error is returned, so the caller reads
            // composition together with the error.
            composition = snapshot;
            return error;
        }
    }

    private sealed class SimulationStartWork
    {
        public RuntimeProcessState state;
        public StartSimulationSessionRequest request;
        public OperatorAccountOwner owner;
        public OrganizationSimulationRecoveryChoice recoveryChoice;

        internal Task RecordTrainSyncAsync(DesktopTrainSyncCapture capture, CancellationToken token)
        {
            return state.RecordDesktopTrainSyncAsync(request.OrganizationId, request.LayoutId, capture, token);
        }

        internal void RecordFirstMovement()
        {
            state.RecordInstallMilestone(request.OrganizationId, "first_simulated_movement", request.LayoutId);
        }
    }

    private sealed class SimulationStartGuard
    {
        public UserAccountSnapshot admitted;
        public OrganizationFileOwner files;
        public SimulationStartWork work;

        /// <summary>
        /// The start stays valid only while the state is not stopping, the same account is signed
        /// in, and the files stay on the requested mount with the requested layout selected,
        /// neither changing nor stopping.
        /// </summary>
        internal bool IsStillCurrent()
        {
            if (!work.state.stopping && work.owner.Snapshot == admitted)
            {
                // Snapshot is read afresh for each test, so a snapshot that changes between reads
                // can pass tests taken from different states.
                if (files.Snapshot.MountId == work.request.MountId
                    && !files.Snapshot.IsChanging
                    && !files.Snapshot.IsStopping)
                {
                    return files.Snapshot.SelectedLayoutId == work.request.LayoutId;
                }
            }

            return false;
        }
    }
}
