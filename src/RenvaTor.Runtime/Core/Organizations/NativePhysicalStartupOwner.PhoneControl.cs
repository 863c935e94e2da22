/*
 * Handles phone-driven control of physical trains for this owner. It binds a paired phone device
 * to a hosted cab source, client and custody, reuses or creates the live cab assignment for its
 * train, and turns phone speed, direction and function requests into queued cab work. Helpers
 * suffixed Locked run under gate. The internal entry points take gate themselves, capture what
 * they need, and await hardware stops after releasing it. Retiring the endpoint or a binding
 * retires proofs, withdraws assignments and starts client retirement, whose tasks are kept in
 * phoneSafetyDrains so JoinPhoneSafetyDrainAsync can wait on them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns null and sets live when the train has a usable assignment, or after creating one;
    /// otherwise returns a refusal code. An existing assignment is reused only if it has the same
    /// device, the same train object, is not revoked, and has the same client tenure and
    /// connection. Any mismatch, a nonzero Revoked included, yields
    /// "consist_already_bound_to_another_cab" and never replaces that assignment. A new assignment
    /// gets a fresh Guid and the next cabAssignmentRevision, is stored under the train id, gets its
    /// executor ensured, and bumps cabRevision.
    /// </summary>
    private string EnsurePhoneAssignmentLocked(
        NativePhoneDeviceBinding binding,
        out CabLiveAssignment? live)
    {
        // Cleared first so every refusal path leaves live null.
        live = null;
        var train = binding.Train;
        var trainId = train.Definition.TrainId;
        var source = phoneSource;
        var client = binding.Client;
        // Both the phone source and this binding's client must already be open;
        // EnsurePhoneHostedLocked is what opens them.
        if (source is null || client is null)
        {
            return "hosted_cab_client_proof_invalid";
        }
        if (cabAssignments.TryGetValue(trainId, out var existing))
        {
            if (existing.PhoneDeviceId == binding.Grant.DeviceId
                && ReferenceEquals(existing.Train, train)
                && Volatile.Read(in existing.Revoked) == 0
                && existing.ClientTenureId == client.ClientTenureId
                && existing.ConnectionId == source.ConnectionId)
            {
                // Identity matched, but the layout source or its proof differs from the binding's.
                // The check is by reference, so a replacement proof object counts as changed even
                // if it is also valid.
                if (existing.LayoutSource?.Proof is not { IsValid: true }
                    || !ReferenceEquals(existing.LayoutSource, binding.LayoutSource)
                    || !ReferenceEquals(
                        existing.LayoutSource.Proof,
                        binding.LayoutSourceProof))
                {
                    return "native_physical_source_changed";
                }
                live = existing;
                return null;
            }
            return "consist_already_bound_to_another_cab";
        }
        // A new assignment needs the same layout test: the proof must be valid and be the exact
        // object captured on the binding.
        if (binding.LayoutSource?.Proof is not { IsValid: true }
            || !ReferenceEquals(binding.LayoutSource.Proof, binding.LayoutSourceProof))
        {
            return "native_physical_source_changed";
        }
        // The pre-increment gives each new assignment a revision one above the last one issued,
        // e.g. 7 then 8.
        live = new CabLiveAssignment(
            train,
            Guid.NewGuid(),
            ++cabAssignmentRevision,
            binding.Grant.RegistrationId,
            source.ConnectionId,
            client.Hu,
            source.ConnectionEpoch,
            source.InputEpoch,
            client.ClientTenureId,
            binding.Grant.DelegatingActor,
            binding.IssuerAuthorization,
            source.ConnectionProof,
            source.InputProof,
            client.ClientProof,
            binding.Grant.EngineerJobId,
            binding.Grant.EngineerAssignmentGeneration,
            binding.Grant.HostlerJobId,
            binding.Grant.HostlerAssignmentGeneration)
        {
            PhoneDeviceId = binding.Grant.DeviceId,
            PhoneGrant = binding.Grant,
            PhoneDeviceProof = binding.DeviceProof,
            LayoutSource = binding.LayoutSource
        };
        cabAssignments[trainId] = live;
        EnsureCabExecutor(trainId);
        cabRevision++;
        return null;
    }

    /// <summary>
    /// A function request becomes function work at once. A drive request first merges into the
    /// desired intent. A resulting speed of 2 or more is evaluated for admission and must reserve a
    /// motion capture, or null is returned and nothing is queued. A speed below 2, or none at all,
    /// is queued as idle work without evaluation.
    /// </summary>
    private CabWork BeginPhoneCabWorkLocked(
        NativePhoneDeviceBinding binding,
        CabLiveAssignment live,
        PhysicalTrainControl train,
        string path,
        int? speedStep,
        bool? forward,
        int? function,
        bool? on,
        NativePhysicalCommandCapture capture)
    {
        if (path == "/api/v1/organization-files/physical-control/function")
        {
            // The desired intent is created lazily. A revoked intent is swapped for a fresh one,
            // so its old speed and direction are not carried into new work.
            live.Desired ??= new CabDesiredIntent();
            if (Volatile.Read(in live.Desired.Revoked) != 0)
            {
                live.Desired = new CabDesiredIntent();
            }
            // Work ids embed the current cabRevision. FunctionOn is true only when on is exactly
            // true, so a null on is sent as off.
            var work = new CabWork(
                train.Definition.TrainId,
                "phone-fn:" + cabRevision,
                path,
                live.JobRequest(StartupScope()) with
                {
                    TrainId = train.Definition.TrainId,
                    Function = function,
                    FunctionOn = on == true
                },
                live,
                live.Desired,
                stop: false);
            return EnqueuePhoneCabWorkLocked(binding, live, work, capture);
        }
        // Same lazy creation and revoked-intent replacement as the function branch.
        live.Desired ??= new CabDesiredIntent();
        if (Volatile.Read(in live.Desired.Revoked) != 0)
        {
            live.Desired = new CabDesiredIntent();
        }
        var intent = live.Desired;
        // The old desired values are kept before being overwritten so the motion capture can
        // record them for RevertCancelledPhoneDriveLocked.
        var priorSpeed = intent.SpeedStep;
        var priorForward = intent.Forward;
        // A null argument leaves the stored value alone, so a direction-only request keeps the
        // last desired speed.
        if (speedStep is { } candidateSpeed)
        {
            intent.SpeedStep = candidateSpeed;
        }
        if (forward is { } candidateForward)
        {
            intent.Forward = candidateForward;
        }
        // With no desired direction stored, the train's current direction is used.
        var effectiveForward = intent.Forward ?? train.Forward;
        if (intent.SpeedStep is { } effectiveSpeed && effectiveSpeed >= 2)
        {
            var evaluation = EvaluateControl(
                train,
                effectiveSpeed,
                effectiveForward,
                null,
                false,
                NativePhysicalMovementRead.ProposedCommand,
                default,
                0,
                null);
            // Example: desired step 10 with AllowedStep 6 gives TrackOccupied; AllowedStep 10
            // gives Releasable.
            intent.Admission = evaluation.AllowedStep < effectiveSpeed
                ? PhysicalCabAdmission.TrackOccupied
                : PhysicalCabAdmission.Releasable;
            var motion = intent.CaptureMotion(effectiveSpeed, effectiveForward, priorSpeed, priorForward);
            // A failed reservation returns null and queues no work.
            if (!motion.TryReserve())
            {
                return null;
            }
            var speed = new CabWork(
                train.Definition.TrainId,
                "phone-speed:" + cabRevision,
                "/api/v1/organization-files/physical-control/drive",
                live.JobRequest(StartupScope()) with
                {
                    TrainId = train.Definition.TrainId,
                    SpeedStep = effectiveSpeed,
                    Forward = effectiveForward
                },
                live,
                intent,
                stop: false,
                motion: motion);
            return EnqueuePhoneCabWorkLocked(binding, live, speed, capture);
        }
        // Steps 0 and 1 skip evaluation and motion capture. A null desired speed is sent as step
        // 0, and step 1 is sent as given.
        var idle = new CabWork(
            train.Definition.TrainId,
            "phone-idle:" + cabRevision,
            "/api/v1/organization-files/physical-control/drive",
            live.JobRequest(StartupScope()) with
            {
                TrainId = train.Definition.TrainId,
                SpeedStep = intent.SpeedStep ?? 0,
                Forward = effectiveForward
            },
            live,
            intent,
            stop: false);
        return EnqueuePhoneCabWorkLocked(binding, live, idle, capture);
    }

    /// <summary>
    /// Every phone work item passes through here. It gets its phone origin, the command capture and
    /// a fresh completion source. The source uses RunContinuationsAsynchronously, so awaiters do
    /// not resume inline on the thread that sets the result. The work proof is recorded on the
    /// binding before the work is enqueued.
    /// </summary>
    private CabWork EnqueuePhoneCabWorkLocked(
        NativePhoneDeviceBinding binding,
        CabLiveAssignment live,
        CabWork work,
        NativePhysicalCommandCapture capture)
    {
        AttachPhoneOrigin(work, live);
        work.Capture = capture;
        work.Completion = new TaskCompletionSource<PhysicalControlResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        binding.CurrentWorkProof = work.WorkProof;
        EnqueueCabWork(work);
        return work;
    }

    /// <summary>
    /// Retires the train's assignment only if it belongs to this binding's device, so another
    /// device's cab on the same train id is left alone. No stop is requested.
    /// </summary>
    private void WithdrawPhoneAssignmentLocked(NativePhoneDeviceBinding binding)
    {
        if (!cabAssignments.TryGetValue(binding.Grant.TrainId, out var live)
            || live.PhoneDeviceId != binding.Grant.DeviceId)
        {
            return;
        }
        RetireLiveAssignmentLocked(binding.Grant.TrainId, requestStop: false);
    }

    /// <summary>
    /// Only drive work carrying a motion capture is reverted. Its proof is always retired. The
    /// desired speed and direction are restored only while the intent is still the assignment's
    /// current one and its current motion is this capture, so a newer command's values are never
    /// rolled back.
    /// </summary>
    private void RevertCancelledPhoneDriveLocked(CabWork work)
    {
        if (work.Path != "/api/v1/organization-files/physical-control/drive"
            || work.Motion is not { } capture)
        {
            return;
        }
        capture.Proof.Retire();
        if (!ReferenceEquals(work.Assignment.Desired, work.Intent)
            || work.Intent.CurrentMotion?.Id != capture.Id)
        {
            return;
        }
        work.Intent.CurrentMotion = null;
        work.Intent.SpeedStep = capture.PriorDesiredSpeed;
        work.Intent.Forward = capture.PriorDesiredForward;
    }

    /// <summary>
    /// Maps each known admission state to its phone refusal code; any other state maps to the
    /// generic refusal.
    /// </summary>
    private static string PhoneAdmissionReason(PhysicalCabAdmission admission)
    {
        return admission switch
        {
            PhysicalCabAdmission.StartupHold => "native_physical_control_inactive",
            PhysicalCabAdmission.Uncertain => "native_physical_stop_confirmation_required",
            PhysicalCabAdmission.RejectedOwnership => "native_physical_authority_changed",
            PhysicalCabAdmission.Stopped => OperatorStopped,
            _ => "native_physical_command_refused"
        };
    }

    /// <summary>
    /// Stops a train on a phone's request. Under gate it checks owner lifetime and that the
    /// requested and signed train ids are equal and non-empty, a mismatch being a 401. It then
    /// captures the registration and prepares a stop context. The stop itself is awaited after gate
    /// is released.
    /// </summary>
    internal async Task<NativePhoneCommandResult> StopPhoneTrainAsync(
        Guid requestedTrain,
        Guid signedTrain,
        Guid phoneSubject)
    {
        var virtualAddress = 0;
        HostedRegistrationStopContext? stopContext;
        lock (gate)
        {
            if (HostedOwnerLifetimeRefusal() is { } lifetimeRefusal)
            {
                return NativePhoneCommandResult.Operate(
                    false, lifetimeRefusal, 0, null, null, false, false);
            }
            if (requestedTrain == Guid.Empty || signedTrain == Guid.Empty || requestedTrain != signedTrain)
            {
                return NativePhoneCommandResult.AuthRefuse("paired_train_mismatch", 401);
            }
            if (CapturePhoneStopTrainLocked(requestedTrain, out var definition, out var registration)
                is { } captureRefusal)
            {
                return NativePhoneCommandResult.Operate(false, captureRefusal, 0, null, null, false, false);
            }
            // definition is set whenever CapturePhoneStopTrainLocked returns no refusal.
            virtualAddress = definition!.VirtualAddress;
            stopContext = TryPrepareHostedRegistrationStopLocked(
                registration,
                definition,
                true,
                new HostedStopTenure(phoneSubject),
                out var prepareRefusal);
            if (stopContext is null)
            {
                // A null context with no stated reason is reported as a registration change;
                // PhoneCommandRefuse decides between 401 and an operational refusal.
                return PhoneCommandRefuse(prepareRefusal ?? "hosted_cab_registration_changed", virtualAddress);
            }
        }
        var manual = await ExecuteHostedRegistrationStopAsync(stopContext).ConfigureAwait(false);
        // Success requires the stop to be accepted, certain, and not a no-effect stop. Example:
        // accepted but EffectUncertain true is reported as failure, with the uncertain flag set.
        return NativePhoneCommandResult.Operate(
            manual.Accepted && !manual.EffectUncertain && !HostedStopHasNoEffect(manual),
            manual.Reason ?? "native_physical_stop_unconfirmed",
            virtualAddress, manual, null, false, manual.EffectUncertain);
    }

    /// <summary>
    /// Prunes finished drains under gate and snapshots the rest. With none left it returns a
    /// completed task without entering the async loop.
    /// </summary>
    internal Task JoinPhoneSafetyDrainAsync()
    {
        Task[] work;
        lock (gate)
        {
            phoneSafetyDrains.RemoveAll(row => row.IsCompleted);
            work = [.. phoneSafetyDrains];
        }
        return work.Length == 0 ? Task.CompletedTask : AwaitPhoneDrainsAsync(work);
    }

    /// <summary>
    /// Under gate, every binding is invalidated, both endpoint proofs are retired, and the source
    /// is detached, so no new work can find it. Retiring the detached source is started after gate
    /// is released and tracked as a safety drain.
    /// </summary>
    internal void RetirePhoneEndpoint()
    {
        HostedCabSourceHandle? source;
        lock (gate)
        {
            InvalidatePhoneBindingsLocked();
            phoneConnectionProof?.Retire();
            phoneInputProof?.Retire();
            source = phoneSource;
            phoneSource = null;
        }
        if (source is not null)
        {
            TrackPhoneDrain(RetireHostedCabSourceAsync(source));
        }
    }

    /// <summary>
    /// Returns null when the grant matches a live binding and the caller's session id and lease
    /// generation equal the grant's. The session id must also be non-empty, the lease generation
    /// positive, and the virtual address the bound train's. Every failure after the binding match
    /// reports "native_physical_authority_changed".
    /// </summary>
    private string? AdmitPhoneCommandLocked(
        NativePhoneTrainGrant grant,
        int virtualAddress,
        Guid sessionId,
        long leaseGeneration,
        out NativePhoneDeviceBinding? binding,
        out PhysicalTrainControl? train)
    {
        train = null;
        if (MatchPhoneBindingLocked(grant, out binding, null) is { } bindingRefusal)
        {
            return bindingRefusal;
        }
        // train is set as soon as the binding matches, even if a later check then refuses.
        train = binding.Train;
        if (sessionId != grant.OwnerSessionId
            || leaseGeneration != grant.LeaseGeneration
            || sessionId == Guid.Empty
            || leaseGeneration <= 0)
        {
            return "native_physical_authority_changed";
        }
        if (train.Definition.VirtualAddress != virtualAddress)
        {
            return "native_physical_authority_changed";
        }
        return null;
    }

    /// <summary>
    /// Reads the registration from a fresh world snapshot. A train with no registration id reports
    /// as unregistered. A missing or inconsistent consist, or one with any control problem, reports
    /// as changed. definition and registration are set before the final registration check, whose
    /// result is returned.
    /// </summary>
    private string? CapturePhoneStopTrainLocked(
        Guid trainId,
        out SoftwareConsistDefinition? definition,
        out Guid registration)
    {
        definition = null;
        registration = Guid.Empty;
        if (HostedOwnerLifetimeRefusal() is { } lifetimeRefusal)
        {
            return lifetimeRefusal;
        }
        var snapshot = world.Capture();
        if (!snapshot.Trains.TryGetValue(trainId, out var train) || train.RegistrationId == Guid.Empty)
        {
            return "virtual_address_not_registered";
        }
        if (!snapshot.Consists.TryGetValue(train.ConsistId, out var consist)
            || consist.Binding.RegistrationId != train.RegistrationId
            || consist.Binding.Definition.TrainId != trainId
            || !consist.ControlProblems.IsEmpty)
        {
            return "hosted_cab_registration_changed";
        }
        definition = consist.Binding.Definition;
        registration = train.RegistrationId;
        return HostedRequireCapturedRegistrationLocked(registration, definition);
    }

    /// <summary>
    /// Lazily builds the phone's hosted chain in order: endpoint identity and proofs, the shared
    /// source, a client per binding, then custody per binding. Each stage's refusal stops the
    /// chain. An existing custody must still match the virtual address, registration and train, or
    /// it is reported stale.
    /// </summary>
    private string? EnsurePhoneHostedLocked(NativePhoneDeviceBinding binding, int virtualAddress)
    {
        if (phoneConnectionProof is null || phoneInputProof is null)
        {
            // All five identity values are regenerated together whenever either proof is missing,
            // so connection and input identities always share one generation.
            phoneConnectionId = Guid.NewGuid();
            phoneConnectionEpoch = Guid.NewGuid();
            phoneInputEpoch = Guid.NewGuid();
            phoneConnectionProof = new SourceTenureProof();
            phoneInputProof = new SourceTenureProof();
        }
        if (phoneConnectionProof is not { IsValid: true }
            || phoneInputProof is not { IsValid: true })
        {
            return "hosted_cab_source_proof_invalid";
        }
        if (phoneSource is null)
        {
            var source = OpenHostedCabSource(
                phoneConnectionId,
                phoneConnectionEpoch,
                phoneInputEpoch,
                phoneConnectionProof,
                phoneInputProof);
            if (!source.Accepted || source.Source is null)
            {
                return source.Reason ?? "hosted_cab_source_identity_invalid";
            }
            phoneSource = source.Source;
        }
        // Refusal checks run on every call, including right after a source or client was just
        // opened.
        if (HostedSourceRefusal(phoneSource, true) is { } sourceRefusal)
        {
            return sourceRefusal;
        }
        if (binding.Client is null)
        {
            // The device id in "N" format (32 hex digits, no hyphens) is the client name; custody
            // uses the same string.
            var client = OpenHostedCabClient(
                phoneSource,
                binding.Grant.DeviceId.ToString("N"));
            if (!client.Accepted || client.Client is null)
            {
                return client.Reason ?? "hosted_cab_client_identity_invalid";
            }
            binding.Client = client.Client;
        }
        if (HostedClientRefusal(phoneSource, binding.Client, true) is { } clientRefusal)
        {
            return clientRefusal;
        }
        if (binding.Custody is null)
        {
            var acquired = AcquireHostedCab(
                phoneSource,
                binding.Client,
                virtualAddress,
                binding.Grant.DeviceId.ToString("N"));
            if (!acquired.Accepted || acquired.Custody is null)
            {
                return acquired.Reason ?? "hosted_cab_held";
            }
            binding.Custody = acquired.Custody;
        }
        else if (binding.Custody.VirtualAddress != virtualAddress
                 || binding.Custody.RegistrationId != binding.Grant.RegistrationId
                 || binding.Custody.TrainId != binding.Grant.TrainId)
        {
            return "hosted_cab_custody_stale";
        }
        return null;
    }

    /// <summary>
    /// A fresh work proof becomes the binding's current one, replacing any earlier. The connection
    /// and input proofs come from the open source, or from the endpoint fields when no source is
    /// open.
    /// </summary>
    private NativeDelegatedCommandContext BeginPhoneWorkLocked(NativePhoneDeviceBinding binding)
    {
        var proof = new SourceTenureProof();
        binding.CurrentWorkProof = proof;
        return NativeDelegatedCommandContext.ForPhone(
            binding.Grant.DeviceId,
            binding.Grant.DelegatingActor,
            binding.Grant,
            proof,
            binding.DeviceProof,
            phoneSource?.ConnectionProof ?? phoneConnectionProof,
            phoneSource?.InputProof ?? phoneInputProof,
            binding.Client?.ClientProof,
            binding.IssuerAuthorization);
    }

    /// <summary>
    /// The current work proof is cleared only if it is still the one this work started with.
    /// Otherwise finishing older work would wipe out a newer command's proof.
    /// </summary>
    private void CompletePhoneWork(NativePhoneTrainGrant grant, NativeDelegatedCommandContext origin)
    {
        lock (gate)
        {
            if (phoneBindings.TryGetValue(grant.DeviceId, out var binding)
                && ReferenceEquals(binding.CurrentWorkProof, origin.WorkProof))
            {
                binding.CurrentWorkProof = null;
            }
        }
    }

    /// <summary>
    /// For each binding: retire its proofs, withdraw its assignment if it owns it, then start
    /// client retirement. The bindings remain in phoneBindings.
    /// </summary>
    private void InvalidatePhoneBindingsLocked()
    {
        foreach (var binding in phoneBindings.Values)
        {
            RetirePhoneBindingProofsLocked(binding);
            WithdrawPhoneAssignmentLocked(binding);
            KickPhoneClientRetirementLocked(binding);
        }
    }

    private void RetirePhoneBindingProofsLocked(NativePhoneDeviceBinding binding)
    {
        binding.DeviceProof.Retire();
        binding.CurrentWorkProof?.Retire();
        binding.CurrentWorkProof = null;
    }

    /// <summary>
    /// Without a client or source there is nothing to retire, so only custody is dropped. Otherwise
    /// the retirement work is started before client and custody are cleared, and its drain is
    /// tracked.
    /// </summary>
    private void KickPhoneClientRetirementLocked(NativePhoneDeviceBinding binding)
    {
        // A client retirement stops its cab and releases its custody: motor stop work.
        using var allow = NativePhysicalPassScope.Live("a phone client's retirement stops its cab, as a command");
        if (binding.Client is null || phoneSource is null)
        {
            binding.Custody = null;
            return;
        }
        var (work, drain) = RetireHostedClientWorkLocked(phoneSource, binding.Client);
        binding.Client = null;
        binding.Custody = null;
        TrackPhoneDrainLocked(CompletePhoneDrainAsync(work, drain));
    }

    private void TrackPhoneDrain(Task drain)
    {
        lock (gate)
        {
            TrackPhoneDrainLocked(drain);
        }
    }

    /// <summary>
    /// Completed drains are pruned before each add, so the list holds only running work plus the
    /// new task.
    /// </summary>
    private void TrackPhoneDrainLocked(Task drain)
    {
        phoneSafetyDrains.RemoveAll(row => row.IsCompleted);
        phoneSafetyDrains.Add(drain);
    }

    /// <summary>
    /// Cab releases are awaited first, then the turnout write drain.
    /// </summary>
    private static async Task CompletePhoneDrainAsync(
        List<Task<HostedCabReleaseResult>> work,
        HardwareWriteDrain drain)
    {
        await CombineHostedReleasesAsync(work).ConfigureAwait(false);
        await AwaitHostedTurnoutDrainAsync(drain).ConfigureAwait(false);
    }

    /// <summary>
    /// Loops because new drains may be tracked while earlier ones are awaited; it ends only when a
    /// fresh snapshot is empty. A fault in any awaited drain ends the loop and surfaces to the
    /// caller.
    /// </summary>
    private async Task AwaitPhoneDrainsAsync(Task[] work)
    {
        do
        {
            await Task.WhenAll(work).ConfigureAwait(false);
            lock (gate)
            {
                phoneSafetyDrains.RemoveAll(row => row.IsCompleted);
                work = [.. phoneSafetyDrains];
            }
        }
        while (work.Length != 0);
    }

    /// <summary>
    /// Reasons listed in PhoneAuthorityReason become 401 authorization refusals without an address.
    /// Every other reason becomes an operational refusal carrying the virtual address.
    /// </summary>
    private static NativePhoneCommandResult PhoneCommandRefuse(string reason, int virtualAddress)
    {
        return PhoneAuthorityReason(reason)
            ? NativePhoneCommandResult.AuthRefuse(reason, 401)
            : NativePhoneCommandResult.Operate(
                false, reason, virtualAddress, null, null, false, false);
    }

    private static bool PhoneAuthorityReason(string reason)
    {
        return reason is "pairing_closed"
            or "invalid_bearer"
            or "native_physical_authority_changed"
            or "native_physical_control_inactive"
            or "native_physical_control_claim_required"
            or "simulation_hostler_assignment_required"
            or "native_physical_control_ending"
            or "virtual_address_not_registered"
            or "simulation_operations_assignment_changed"
            or "simulation_operations_assignment_required"
            or "paired_train_mismatch"
            or "phone_role_not_integrated";
    }

    /// <summary>
    /// Effect is uncertain if the capture or the manual result says so. A function request is
    /// confirmed only if the result succeeded, the enclosing check passes, and the mapped function
    /// dispatch is authoritatively complete. Other requests also need an accepted, certain manual
    /// result. When not confirmed, the error message, then the manual reason, then the generic
    /// refusal is used.
    /// </summary>
    private static NativePhoneCommandResult MapPhonePositive(
        int virtualAddress,
        PhysicalControlResult result,
        NativePhysicalCommandCapture capture,
        int? function = null,
        bool? requestedOn = null)
    {
        var manual = capture.Manual;
        var superseded = capture.Superseded;
        var effectUncertain = capture.Uncertain || manual?.EffectUncertain == true;
        var confirmed = result.Success && NativePhoneCommandResult.EnclosingFunctionConfirmed(
            manual,
            superseded,
            effectUncertain);
        if (function is { } number && requestedOn is { } on)
        {
            NativePhoneCommandResult.TryMapFunctionDispatch(
                capture.FunctionPlan,
                manual,
                capture.RoutingTarget,
                number,
                on,
                latestRequest: !superseded,
                out var aggregate);
            confirmed = confirmed && aggregate?.IsAuthoritativeComplete == true;
            return NativePhoneCommandResult.Operate(
                confirmed,
                confirmed
                    ? null
                    : result.ErrorMessage ?? manual?.Reason ?? "native_physical_command_refused",
                virtualAddress,
                manual,
                capture.FunctionPlan,
                superseded,
                effectUncertain,
                capture.RoutingTarget,
                number,
                on);
        }
        // A null manual result leaves the command unconfirmed.
        confirmed = confirmed && manual?.Accepted == true && manual.EffectUncertain == false;
        return NativePhoneCommandResult.Operate(
            confirmed,
            confirmed ? null : result.ErrorMessage ?? manual?.Reason ?? "native_physical_command_refused",
            virtualAddress,
            manual,
            capture.FunctionPlan,
            superseded,
            effectUncertain);
    }

    /// <summary>
    /// A null snapshot counts as confirmed, and an unheld one never does. A held snapshot fails if
    /// any head with a non-empty connection id was not accepted or is uncertain; heads without a
    /// connection are ignored.
    /// </summary>
    private static bool PhoneSignalHoldConfirmed(NativeSignalOutputSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return true;
        }
        if (!snapshot.Held)
        {
            return false;
        }
        foreach (var head in snapshot.Heads)
        {
            if (head.ConnectionId is { } id
                && id != Guid.Empty
                && (head.Accepted != true || head.EffectUncertain))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Looks only at connected heads' uncertainty and ignores Held, so an unheld snapshot with
    /// certain heads reports false.
    /// </summary>
    private static bool PhoneSignalHoldUncertain(NativeSignalOutputSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return false;
        }
        foreach (var head in snapshot.Heads)
        {
            if (head.ConnectionId is { } id && id != Guid.Empty && head.EffectUncertain)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns null exactly when PhoneSignalHoldConfirmed returns true; otherwise it gives the
    /// first failing reason, with a default when none is given.
    /// </summary>
    private static string? PhoneSignalHoldReason(NativeSignalOutputSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return null;
        }
        if (!snapshot.Held)
        {
            return snapshot.HoldReason ?? "native_physical_stop_unconfirmed";
        }
        foreach (var head in snapshot.Heads)
        {
            if (head.ConnectionId is { } id
                && id != Guid.Empty
                && (head.Accepted != true || head.EffectUncertain))
            {
                return head.Reason ?? "native_physical_stop_unconfirmed";
            }
        }
        return null;
    }

    /// <summary>
    /// Turns a fault, cancellation included, into a returned error instead of a throw, so callers
    /// can inspect several safety tasks.
    /// </summary>
    private static async Task<(T? Result, Exception? Error)> ObservePhoneSafetyAsync<T>(Task<T> work)
        where T : class
    {
        try
        {
            return (await work.ConfigureAwait(false), null);
        }
        catch (Exception error)
        {
            return (null, error);
        }
    }

    private static async Task<Exception?> ObservePhoneSafetyAsync(Task work)
    {
        try
        {
            await work.ConfigureAwait(false);
            return null;
        }
        catch (Exception error)
        {
            return error;
        }
    }

    private static string? Message(Exception? error)
    {
        return error?.Message;
    }

    /// <summary>
    /// A null grant, or a path other than "direct" or "relay", is refused before gate is taken.
    /// Otherwise the grant must match a live binding, and the lease terms come from safetyRules
    /// using the train's facts and the current operating time.
    /// </summary>
    internal NativeControlLeaseTerms DecideControlLeaseTerms(
        NativePhoneTrainGrant grant,
        string path)
    {
        if (grant is null)
        {
            return NativeControlLeaseTerms.Refused(
                "native_physical_authority_changed", null);
        }
        if (path is not ("direct" or "relay"))
        {
            return NativeControlLeaseTerms.Refused("phone_lease_path_invalid", null);
        }
        lock (gate)
        {
            if (MatchPhoneBindingLocked(grant, out var binding, null) is { } refusal)
            {
                return NativeControlLeaseTerms.Refused(refusal, null);
            }
            var facts = new NativeControlLeaseFacts(
                grant.TrainId,
                PhysicalTrainName(grant.TrainId, null),
                path,
                "train",
                grant.Role);
            return safetyRules.DecideLeaseTerms(
                facts,
                PhysicalOperatingTime(OwnerNow()),
                null);
        }
    }

    /// <summary>
    /// Stops the train after a phone's control lease lapses. Under gate it checks owner lifetime
    /// and the binding, retires the current work proof, clears desired intent if this device owns
    /// the assignment, and then starts an observation stop. It classifies and publishes the safety
    /// stop and pauses the train's schedules. The stop is executed after gate is released and
    /// reported Completed only if accepted and certain.
    /// </summary>
    internal async Task<NativePhoneLapseOutcome> StopTrainForControlLapseAsync(
        NativePhoneTrainGrant grant)
    {
        ArgumentNullException.ThrowIfNull(grant);
        PhysicalTrainControl train;
        lock (gate)
        {
            if (HostedOwnerLifetimeRefusal() is { } lifetimeRefusal)
            {
                return NativePhoneLapseOutcome.Ended(lifetimeRefusal);
            }
            if (MatchPhoneBindingLocked(grant, out var binding, null) is { } refusal)
            {
                return NativePhoneLapseOutcome.Ended(refusal);
            }
            train = binding.Train;
            binding.CurrentWorkProof?.Retire();
            binding.CurrentWorkProof = null;
            if (cabAssignments.TryGetValue(grant.TrainId, out var live)
                && live.PhoneDeviceId == grant.DeviceId)
            {
                ClearCabDesiredLocked(grant.TrainId, retireAssociation: false);
            }
            // A stop already in progress is not doubled; the caller is told to retry.
            if (train.Stopping)
            {
                return NativePhoneLapseOutcome.Retry("native_physical_stop_pending");
            }
            BeginObservationStopLocked(train, "phone_control_lapsed", []);
            var decision = ClassifySafetyStopLocked(
                train,
                "phone_control_lapsed",
                "control-lease",
                false,
                0,
                null,
                null);
            train.SafetyStopKind = decision.Kind;
            PublishSafetyStopNoticeLocked(
                train,
                decision,
                "phone_control_lapsed",
                null,
                null);
            PausePhysicalSchedules(
                train.Definition.TrainId,
                "phone_control_lapsed",
                false);
        }
        // Any rejected or uncertain stop result is returned as Retry, with the stop's own reason
        // when it has one.
        var result = await ExecuteSafetyStopAsync(train).ConfigureAwait(false);
        return result.Accepted && !result.EffectUncertain
            ? NativePhoneLapseOutcome.Completed(train.Status)
            : NativePhoneLapseOutcome.Retry(result.Reason
                ?? (result.EffectUncertain
                    ? "native_physical_stop_uncertain"
                    : "native_physical_stop_unconfirmed"));
    }
}
