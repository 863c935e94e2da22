/*
 * Defines the private state types behind physical cab control: readbacks of automation and
 * turnout-set points, cab sightings, live cab-to-train assignments, desired motion intent and its
 * numbered revisions, queued cab work, and a per-train executor. A CabWork is built from a
 * CabLiveAssignment and holds references to that assignment's proof objects. Retiring any of those
 * proofs, or flagging the assignment as revoked or contested, makes the work's Protect return a
 * refusal reason. The executor runs ordinary work one item at a time from a bounded queue. Stop
 * work skips the queue, drops pending ordinary work, invalidates the running item and runs
 * separately.
 */
using System.Net;
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Pairs an automation request with the identity, position and revision id read back for each
    /// of its points, plus a flag for an unconfirmed off state.
    /// </summary>
    private sealed record PhysicalAutomationPointReadback(
        NativePhysicalAutomationActions.Request Request,
        IReadOnlyList<(TurnoutIdentity Identity, TurnoutPosition State, long RevisionId)> Points,
        bool OffUnconfirmed);

    /// <summary>
    /// Route state for one train under automation; the ids, key, issuer and request list reference
    /// are fixed, while tenure, release and suspension flags change in place.
    /// </summary>
    private sealed class PhysicalAutomationRoute
    {
        internal readonly Guid RouteId;
        internal readonly Guid TrainId;
        internal readonly string Key;
        internal readonly NativePhysicalAutomationInvocation Issuer;
        internal readonly List<NativePhysicalAutomationActions.Request> Requests;
        internal Guid? Tenure;
        internal bool ReleasePending;
        internal bool Suspended;

        public PhysicalAutomationRoute(Guid route, Guid train, string key,
            NativePhysicalAutomationInvocation issuer,
            NativePhysicalAutomationActions.Request request)
        {
            RouteId = route;
            TrainId = train;
            Key = key;
            Issuer = issuer;
            // The request list starts with the constructor's request, so a new route always holds
            // at least one request.
            Requests = new List<NativePhysicalAutomationActions.Request> { request };
        }
    }

    /// <summary>
    /// Same point readback shape as the automation readback, keyed by a turnout-set id instead of a
    /// request.
    /// </summary>
    private sealed record PhysicalTurnoutSetReadback(
        Guid SetId,
        IReadOnlyList<(TurnoutIdentity Identity, TurnoutPosition State, long RevisionId)> Points,
        bool OffUnconfirmed);
    /// <summary>
    /// One cab sighting on a connection. Identity, epochs and address are fixed at construction,
    /// while Sequence, ObservedAtUtc, the matched train and the three proofs can be changed in
    /// place later.
    /// </summary>
    private sealed class CabObservationRecord(
        Guid observationId,
        Guid connectionId,
        Guid connectionEpoch,
        Guid inputEpoch,
        Guid clientTenureId,
        long sequence,
        string cabId,
        string connectionName,
        int virtualAddress,
        DateTimeOffset observedAtUtc)
    {
        internal Guid ObservationId { get; } = observationId;
        internal Guid ConnectionId { get; } = connectionId;
        internal Guid ConnectionEpoch { get; } = connectionEpoch;
        internal Guid InputEpoch { get; } = inputEpoch;
        internal Guid ClientTenureId { get; } = clientTenureId;
        internal long Sequence { get; set; } = sequence;
        internal string CabId { get; } = cabId;
        internal string ConnectionName { get; } = connectionName;
        internal int VirtualAddress { get; } = virtualAddress;
        internal DateTimeOffset ObservedAtUtc { get; set; } = observedAtUtc;
        internal Guid? MatchingTrainId { get; set; }
        internal SourceTenureProof? ConnectionProof { get; set; }
        internal SourceTenureProof? InputProof { get; set; }
        internal SourceTenureProof? ClientProof { get; set; }
        /// <summary>
        /// The contract copy carries ids, name, cab, address, time and matched train only; epochs,
        /// tenure id, sequence and proofs stay internal.
        /// </summary>
        internal PhysicalCabObservation ToContract() =>
            new(ObservationId, ConnectionId, ConnectionName, CabId, VirtualAddress, ObservedAtUtc, MatchingTrainId);
    }

    /// <summary>
    /// Binds one cab on one connection to a train for a given association generation. It carries
    /// the epoch ids and the connection, input and client proofs that every CabWork built from it
    /// checks before acting.
    /// </summary>
    private sealed class CabLiveAssignment(
        PhysicalTrainControl train,
        Guid associationId,
        long associationGeneration,
        Guid registrationId,
        Guid connectionId,
        string cabId,
        Guid connectionEpoch,
        Guid inputEpoch,
        Guid clientTenureId,
        Guid actor,
        Func<string?> authorization,
        SourceTenureProof connectionProof,
        SourceTenureProof inputProof,
        SourceTenureProof clientProof,
        Guid? engineerJobId,
        long? engineerAssignmentGeneration,
        Guid? hostlerJobId,
        long? hostlerAssignmentGeneration)
    {
        internal PhysicalTrainControl Train { get; } = train;
        internal Guid AssociationId { get; } = associationId;
        internal long AssociationGeneration { get; } = associationGeneration;
        internal Guid RegistrationId { get; } = registrationId;
        internal Guid ConnectionId { get; } = connectionId;
        internal string CabId { get; } = cabId;
        internal Guid ConnectionEpoch { get; } = connectionEpoch;
        internal Guid InputEpoch { get; } = inputEpoch;
        internal Guid ClientTenureId { get; } = clientTenureId;
        internal Guid Actor { get; } = actor;
        /// <summary>
        /// Authorization is a delegate, so CabWork.Protect reads its current value at command time
        /// through HardwareCommandFence.
        /// </summary>
        internal Func<string?> Authorization { get; } = authorization;
        internal SourceTenureProof ConnectionProof { get; } = connectionProof;
        internal SourceTenureProof InputProof { get; } = inputProof;
        internal SourceTenureProof ClientProof { get; } = clientProof;
        internal Guid? EngineerJobId { get; } = engineerJobId;
        internal long? EngineerAssignmentGeneration { get; } = engineerAssignmentGeneration;
        internal Guid? HostlerJobId { get; } = hostlerJobId;
        internal long? HostlerAssignmentGeneration { get; } = hostlerAssignmentGeneration;
        internal Guid? PhoneDeviceId { get; init; }
        internal NativePhoneTrainGrant? PhoneGrant { get; init; }
        internal SourceTenureProof? PhoneDeviceProof { get; init; }
        internal RuntimeSourceAdmission? LayoutSource { get; init; }
        /// <summary>
        /// Cursor, desired intent, command status and the last admitted and completed outputs are
        /// mutable per-assignment progress.
        /// </summary>
        internal CabInputCursor Cursor { get; set; }
        internal CabDesiredIntent Desired { get; set; }
        /// <summary>
        /// CabWork.Abandon sets this to "refused" and stores the refusal reason in CommandReason.
        /// </summary>
        internal string CommandStatus { get; set; }
        internal string? CommandReason { get; set; }
        internal int? LastAdmittedSpeed { get; set; }
        internal bool? LastAdmittedForward { get; set; }
        internal int? CompletedOutputSpeed { get; set; }
        internal bool? CompletedOutputForward { get; set; }
        /// <summary>
        /// Revoked and Contested are int flags so CabWork.Protect can read them with Volatile.Read.
        /// A nonzero Revoked yields physical_cab_association_revoked, and a nonzero Contested
        /// yields physical_cab_real_address_contested.
        /// </summary>
        internal int Revoked;
        internal int Contested;
        /// <summary>
        /// Builds a control request for this assignment's train and copies the engineer and hostler
        /// job ids and generations onto it.
        /// </summary>
        internal PhysicalControlRequest JobRequest(PhysicalStartupRequest startup) => new(startup, Train.Definition.TrainId, null, null, true, false)
        {
            EngineerJobId = EngineerJobId,
            EngineerAssignmentGeneration = EngineerAssignmentGeneration,
            HostlerJobId = HostlerJobId,
            HostlerAssignmentGeneration = HostlerAssignmentGeneration
        };
    }

    /// <summary>
    /// Holds the cab's desired and submitted speed, direction and function masks, plus a counter
    /// that numbers motion revisions.
    /// </summary>
    private sealed class CabDesiredIntent
    {
        internal readonly SourceTenureProof Proof = new();
        internal int? SpeedStep;
        internal bool? Forward;
        internal uint FunctionBits;
        internal uint FunctionKnown;
        internal uint SubmittedFunctions;
        internal uint SubmittedKnown;
        internal int? SubmittedSpeed;
        internal bool? SubmittedForward;
        internal PhysicalCabAdmission? Admission;
        internal long MotionRevisionId;
        internal CabMotionRevision? CurrentMotion;
        internal int Revoked;

        /// <summary>
        /// Uses the current desired speed and direction as the prior values, so call it before
        /// SpeedStep and Forward are overwritten.
        /// </summary>
        internal CabMotionRevision CaptureMotion(int speedStep, bool forward) =>
            CaptureMotion(speedStep, forward, SpeedStep, Forward);

        internal CabMotionRevision CaptureMotion(
            int speedStep,
            bool forward,
            int? priorDesiredSpeed,
            bool? priorDesiredForward)
        {
            // Pre-increment makes ids start at 1 and rise by one per capture, e.g. a second
            // capture gets id 2. Each capture replaces CurrentMotion, while work items keep the
            // revision they were given.
            CabMotionRevision revision = new(
                ++MotionRevisionId,
                speedStep,
                forward,
                priorDesiredSpeed,
                priorDesiredForward);
            CurrentMotion = revision;
            return revision;
        }

        /// <summary>
        /// Revoke sets the flag and retires the proof. CabWork.Protect checks both for non-stop
        /// work, and either one refuses with physical_cab_intent_revoked.
        /// </summary>
        internal void Revoke()
        {
            Interlocked.Exchange(ref Revoked, 1);
            Proof.Retire();
        }
    }

    /// <summary>
    /// An immutable snapshot of one requested speed and direction with the desired values it
    /// replaced, plus its own proof and a reservation flag.
    /// </summary>
    private sealed class CabMotionRevision(
        long id,
        int speedStep,
        bool forward,
        int? priorDesiredSpeed,
        bool? priorDesiredForward)
    {
        private int reserved;
        internal long Id { get; } = id;
        internal int SpeedStep { get; } = speedStep;
        internal bool Forward { get; } = forward;
        internal int? PriorDesiredSpeed { get; } = priorDesiredSpeed;
        internal bool? PriorDesiredForward { get; } = priorDesiredForward;
        internal SourceTenureProof Proof { get; } = new();
        /// <summary>
        /// Only one caller wins until Release: of two concurrent calls, one sees 0 and gets true,
        /// the other gets false.
        /// </summary>
        internal bool TryReserve() => Interlocked.CompareExchange(ref reserved, 1, 0) == 0;
        internal void Release() => Interlocked.Exchange(ref reserved, 0);
        internal bool IsReserved => Volatile.Read(in reserved) != 0;
    }

    /// <summary>
    /// Collects decoder custody entries by Guid and records whether the contest is still
    /// unresolved.
    /// </summary>
    private sealed class CabContestEvidence
    {
        internal bool Unresolved { get; set; }
        internal Dictionary<Guid, LocoNetDecoderCustody> Custodies { get; } = new();
    }

    internal sealed class CabCompletedDispatch
    {
        internal bool Captured;
        internal int AppliedStep;
        internal bool Forward;
    }

    /// <summary>
    /// One unit of cab work for a train. At construction it takes the assignment's generation,
    /// proofs, layout source and authorization delegate, plus an optional motion revision and its
    /// proof.
    /// </summary>
    private sealed class CabWork(
        Guid trainId,
        string subKey,
        string path,
        PhysicalControlRequest request,
        CabLiveAssignment assignment,
        CabDesiredIntent? intent,
        bool stop,
        bool explicitOperatorStop = false,
        CabMotionRevision? motion = null,
        bool reevaluation = false,
        CabInputFunctionAction? functionAction = null,
        bool explicitDirection = false)
    {
        /// <summary>
        /// Set to 1 by the first ReleaseMotion, so the motion reservation is released at most once
        /// even when Abandon and the executor both release.
        /// </summary>
        private int motionReleased;

        internal NativeDelegatedCommandContext? Origin { get; set; }
        internal NativePhysicalCommandCapture? Capture { get; set; }
        internal System.Threading.Tasks.TaskCompletionSource<PhysicalControlResult>? Completion { get; set; }
        internal Guid TrainId { get; } = trainId;
        internal string SubKey { get; } = subKey;
        internal string Path { get; } = path;
        internal PhysicalControlRequest Request { get; } = request;
        internal CabLiveAssignment Assignment { get; } = assignment;
        internal long AssociationGeneration { get; } = assignment.AssociationGeneration;
        internal CabDesiredIntent? Intent { get; } = intent;
        internal bool Stop { get; } = stop;
        internal bool ExplicitOperatorStop { get; } = explicitOperatorStop;
        internal CabMotionRevision? Motion { get; } = motion;
        internal bool Reevaluation { get; } = reevaluation;
        internal CabInputFunctionAction? FunctionAction { get; } = functionAction;
        internal bool ExplicitDirection { get; } = explicitDirection;
        /// <summary>
        /// A fresh proof per work item; Abandon retires it, and so does the executor when a stop
        /// preempts this item.
        /// </summary>
        internal SourceTenureProof WorkProof { get; } = new();
        internal SourceTenureProof ConnectionProof { get; } = assignment.ConnectionProof;
        internal SourceTenureProof InputProof { get; } = assignment.InputProof;
        internal SourceTenureProof ClientProof { get; } = assignment.ClientProof;
        internal RuntimeSourceAdmission? LayoutSource { get; } = assignment.LayoutSource;
        internal SourceTenureProof? LayoutSourceProof { get; } = assignment.LayoutSource?.Proof;
        internal SourceTenureProof? MotionProof { get; } = motion?.Proof;
        internal Func<string?> Authorization { get; } = assignment.Authorization;
        internal void ReleaseMotion()
        {
            if (Interlocked.Exchange(ref motionReleased, 1) != 0) return;
            Motion?.Release();
        }
        /// <summary>
        /// Returns the first failing check's reason, otherwise whatever the authorization fence
        /// returns. Stop work skips the motion, layout, client-tenure and intent checks, so a stop
        /// can still go out after those lapse, but it still needs valid connection and input proofs
        /// and an assignment that is neither revoked nor contested.
        /// </summary>
        internal string? Protect()
        {
            if (Origin?.Protect() is { } cancelled) return cancelled;
            if (!WorkProof.IsValid) return "physical_cab_intent_revoked";
            if (!Stop && MotionProof is not null && !MotionProof.IsValid)
                return "physical_cab_intent_revoked";
            // The layout check applies only when an origin or layout source is present, and then
            // its proof must exist and be valid. For example, an origin with no layout source
            // leaves LayoutSourceProof null, which refuses with native_physical_source_changed.
            if (!Stop && (Origin is not null || LayoutSource is not null || LayoutSourceProof is not null)
                && LayoutSourceProof?.IsValid != true) return "native_physical_source_changed";
            if (ConnectionProof?.IsValid != true || InputProof?.IsValid != true
                || (!Stop && ClientProof?.IsValid != true)) return "loconet_input_changed";
            if (Volatile.Read(in Assignment.Revoked) != 0) return "physical_cab_association_revoked";
            if (Volatile.Read(in Assignment.Contested) != 0) return "physical_cab_real_address_contested";
            // Non-stop work is expected to carry an intent, since Intent is dereferenced here and
            // on the next line.
            if (!Stop && Volatile.Read(in Intent!.Revoked) != 0) return "physical_cab_intent_revoked";
            if (!Stop && !Intent!.Proof.IsValid) return "physical_cab_intent_revoked";
            return HardwareCommandFence.ReadNativeManualAuthorization(Authorization);
        }

        /// <summary>
        /// Retires the work proof first so a concurrent Protect refuses, then releases motion and
        /// records the refusal. TrySetResult keeps the first result if Abandon runs again.
        /// </summary>
        internal void Abandon(string reason)
        {
            WorkProof.Retire();
            ReleaseMotion();
            Assignment.CommandStatus = "refused";
            Assignment.CommandReason = reason;
            Completion?.TrySetResult(new PhysicalControlResult(false, null, reason));
        }
    }

    private sealed partial class CabTrainExecutor
    {
        /// <summary>
        /// Caps queued ordinary work per train: with 64 items waiting, the next Enqueue is refused
        /// with physical_cab_queue_full.
        /// </summary>
        private const int MaximumPending = 64;
        private readonly NativePhysicalStartupOwner owner;
        private readonly CancellationTokenSource lifetime;
        private readonly object workGate = new();
        /// <summary>
        /// The queue and the fields below are only read or changed under workGate.
        /// </summary>
        private readonly Queue<CabWork> pending = new();
        /// <summary>
        /// Released once per queued item; RunAsync waits on it, and a wake that finds nothing to
        /// dequeue simply loops.
        /// </summary>
        private readonly SemaphoreSlim signal = new(0);
        private CabWork? currentWork;
        private Task? priorityStop;
        /// <summary>
        /// Once set, all new work is refused with this reason and the run loop exits.
        /// </summary>
        private string? terminalReason;
        internal Task Running { get; }

        internal CabTrainExecutor(NativePhysicalStartupOwner owner, CancellationToken parent)
        {
            this.owner = owner;
            lifetime = CancellationTokenSource.CreateLinkedTokenSource(parent);
            // The loop starts at construction on a token linked to the parent, so cancelling the
            // parent stops it.
            Running = Task.Run(RunAsync);
        }

        /// <summary>
        /// Stop work is diverted to the priority path. Ordinary work is refused when the executor
        /// is terminal, a stop is still running, or the queue is full. The signal is released
        /// outside the lock.
        /// </summary>
        internal void Enqueue(CabWork work)
        {
            if (work.Stop)
            {
                RequestPriorityStop(work);
                return;
            }
            lock (workGate)
            {
                if (terminalReason is { } terminal) { Refuse(work, terminal); return; }
                if (priorityStop is { IsCompleted: false }) { Refuse(work, "physical_cab_stop_pending"); return; }
                if (pending.Count >= MaximumPending) { Refuse(work, "physical_cab_queue_full"); return; }
                pending.Enqueue(work);
            }
            signal.Release();
        }

        /// <summary>
        /// Checks for a terminal state, drops pending ordinary work, then checks again under the
        /// lock because Terminate may run between the two locks.
        /// </summary>
        internal void RequestPriorityStop(CabWork stop)
        {
            lock (workGate)
            {
                if (terminalReason is { } terminal)
                {
                    Refuse(stop, terminal);
                    return;
                }
            }
            DropPositive();
            lock (workGate)
            {
                if (terminalReason is { } terminal)
                {
                    Refuse(stop, terminal);
                    return;
                }
                // Retiring the running item's proof makes its next Protect call refuse, and
                // releasing its motion frees the reservation for the stop.
                currentWork?.WorkProof.Retire();
                currentWork?.ReleaseMotion();
                if (priorityStop is { IsCompleted: false })
                    return;
                // The stop runs with CancellationToken.None so the executor's lifetime token
                // cannot cancel it.
                priorityStop = Task.Run(() => owner.RunCabWorkAsync(stop, CancellationToken.None));
            }
        }

        /// <summary>
        /// Empties the whole queue and abandons each non-stop item, using the terminal reason if
        /// set or physical_cab_intent_revoked otherwise. It then invalidates the running item the
        /// same way a stop does.
        /// </summary>
        internal void DropPositive()
        {
            lock (workGate)
            {
                while (pending.Count > 0)
                {
                    CabWork queued = pending.Dequeue();
                    if (!queued.Stop) queued.Abandon(terminalReason ?? "physical_cab_intent_revoked");
                }
                currentWork?.WorkProof.Retire();
                currentWork?.ReleaseMotion();
            }
        }

        private void Refuse(CabWork work, string reason)
        {
            work.Abandon(reason);
        }

        /// <summary>
        /// The first reason wins because of ??=, and every item still queued is abandoned with that
        /// reason.
        /// </summary>
        private void Terminate(string reason)
        {
            lock (workGate)
            {
                terminalReason ??= reason;
                while (pending.Count > 0) pending.Dequeue().Abandon(terminalReason);
            }
        }

        /// <summary>
        /// Waits for a signal and dequeues one item, then publishes it as currentWork and runs it.
        /// Cancellation of the lifetime ends the loop quietly. Any other exception terminates the
        /// executor with physical_cab_intent_revoked, which abandons all queued work.
        /// </summary>
        private async Task RunAsync()
        {
            try
            {
                while (!lifetime.Token.IsCancellationRequested)
                {
                    await signal.WaitAsync(lifetime.Token).ConfigureAwait(false);
                    CabWork? work;
                    lock (workGate)
                    {
                        if (terminalReason is not null) return;
                        // While a priority stop is unfinished, the wake is consumed without taking
                        // work.
                        if (priorityStop is { IsCompleted: false }) continue;
                        work = pending.Count > 0 ? pending.Dequeue() : null;
                    }
                    if (work is null) continue;
                    // Checks terminalReason again because Terminate may run between dequeuing and
                    // publishing currentWork.
                    lock (workGate)
                    {
                        if (terminalReason is { } terminal)
                        {
                            work.Abandon(terminal);
                            return;
                        }
                        currentWork = work;
                    }
                    // The finally clears currentWork only if it still refers to this item.
                    try { await owner.RunCabWorkAsync(work, lifetime.Token).ConfigureAwait(false); }
                    finally { lock (workGate) if (ReferenceEquals(currentWork, work)) currentWork = null; }
                }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception) { Terminate("physical_cab_intent_revoked"); }
        }
    }
}
