/*
 * Starts chained schedule successors in two phases. Under the gate it collects every run whose
 * waiting successor is due and resolves the train for it. Outside the lock it prepares each plan,
 * which can read rule script files. It then retakes the gate, checks that nothing moved, registers
 * the new run, marks the link started and launches the run on its own task.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    // Succession written against another version of the schedule engine (PreparePlan, FlankProtectionPath,
    // the six-argument PhysicalAutomaticRun, ScheduleTrainGateway); the current form of
    // TryAdvancePhysicalSuccessionsAsync stands in NativePhysicalStartupOwner.ScheduleChains.cs. Kept out of the build by rule.
    private async Task TryAdvancePhysicalSuccessionsAsync()
    {
        // Each entry carries the world snapshot and schedule revision seen at collection, so the
        // second phase can tell whether anything changed.
        var due = new List<(PhysicalAutomaticRun Run, AuthoredScheduleDefinition Schedule,
            NativePhysicalWorldSnapshot State, AuthoredScheduleSuccessor Link, Guid TrainId, long Revision)>();
        lock (gate)
        {
            if (Volatile.Read(ref scheduleState) == 0) return;
            var now = OwnerNow();
            foreach (var run in scheduleRuns.Values)
            {
                // Skipped unless the successor is waiting, names a link and a schedule, and its
                // due time has passed.
                if (run.Successor is not { Status: "waiting", LinkId: { } link, ScheduleId: { } scheduleId } || run.SuccessorDueAt is not { } due0 || due0 > now) continue;
                var schedule = input.Definition.AuthoredSchedules.Schedules.FirstOrDefault(row => row.Id == scheduleId);
                // A link the schedule no longer lists ends the chain at once as unknown.
                if (schedule?.Successors.FirstOrDefault(row => row.Id == link) is not { } selected) { EndPhysicalChain(run, null, PhysicalSuccessorUnknown); continue; }
                // The refusal check's train is used only when it refuses nothing; otherwise the
                // current run's train is used.
                var selectedTrain = PhysicalSuccessorRefusal(run, selected, world.Capture(), out var selectedTrainId) is null
                    ? selectedTrainId : null;
                due.Add((run, schedule, world.Capture(), selected, selectedTrain ?? run.Plan.TrainId, scheduleRevision));
            }
        }
        foreach (var item in due)
        {
            // Planning runs without the gate so other work can proceed meanwhile; stop-speed
            // admission reads rule scripts under the data path's state folder.
            var (prepared, diagnostic) = NativePhysicalSchedulePlanner.PreparePlan(
                input.Definition, item.Schedule, item.State, item.TrainId, item.Revision,
                table.Maneuvers,
                run => PhysicalStopSpeedAdmissionRefusal(run, repository, File.ReadAllBytes,
                Path.Combine(Scope.DataPath, "state", "rule-scripts"), StopSpeedAdmission.Clock),
                item.Link.RunFraction, cancellation: default);
            lock (gate)
            {
                // A failed plan ends the chain with the planner's message, or unknown when it
                // gives none; any other mismatch ends it as stale. Because a started successor
                // raises the revision, a later item in the same pass fails this check and ends
                // stale.
                if (scheduleState == 0 || prepared is null || item.Revision != scheduleRevision || item.Run.Successor?.Status != "waiting" || item.Run.Successor.LinkId != item.Link.Id) { EndPhysicalChain(item.Run, item.Link, prepared is null ? diagnostic?.Message ?? PhysicalSuccessorUnknown : PhysicalSuccessorStale); continue; }
                // The successor's schedule is already running, so the link is left waiting rather
                // than ended.
                if (SuccessorActive(item.Schedule.Id)) continue;
                if (prepared.Flank is FlankProtectionPath protected_) PatrolFlankProtectionEnvelope = protected_.Envelope;
                // Keeping the train carries over the actor and the native lease; otherwise the
                // owner user runs it, and none throws.
                var successorRun = new PhysicalAutomaticRun(item.Schedule, item.Link.KeepTrain
                    ? item.Run.Actor : (ownerUserId ?? throw new InvalidOperationException("native_physical_schedule_owner")),
                    prepared, item.Run.Epoch, cancellation, item.Link.KeepTrain ? item.Run.NativeLease : null);
                scheduleRuns[successorRun.Plan.RunId] = successorRun;
                item.Run.Successor = item.Run.Successor with { Status = "started", StartedRunId = successorRun.Plan.RunId };
                // The revision bump and dirty flag mark the schedule state for saving.
                scheduleRevision++;
                scheduleDirty = true;
                // Cancellation of the run is swallowed inside its task; any other exception faults
                // the stored task.
                successorRun.Task = ScheduleTrainGateway.IsNativeConfigured(input.Definition, item.Schedule.Train)
                    ? Task.Run(async () =>
                    { try { await AdmittedAutomaticScheduleRunAsync(successorRun); } catch (OperationCanceledException) { } })
                    : Task.Run(async () =>
                    { try { await AutomaticScheduleRunAsync(successorRun); } catch (OperationCanceledException) { } });
            }
        }
    }
}
