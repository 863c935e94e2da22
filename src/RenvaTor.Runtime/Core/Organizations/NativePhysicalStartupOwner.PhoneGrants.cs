/*
 * Issues, checks and revokes phone grants that tie one device to one train's current engineer or
 * hostler control, and projects the single-train throttle board that such a device sees. Every
 * read or change of shared owner state (bindings, controls, authority snapshot, source proofs)
 * happens under `gate`. Grant issue, evaluation and revoke each work in two phases. They capture
 * or match under the lock, run the caller's authorization callback outside it, then re-enter the
 * lock and check everything again before acting. Matching a stale grant can retire that binding's
 * proofs as a side effect. Closing pairing admission refuses all later phone work and drops every
 * binding. The trailing schedule helpers resolve schedule policy and pick the legs to reserve at
 * start.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using NSec.Cryptography;
using Makaretu.Dns;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>The owner-owned complete save, physical port, and runtime-state tenure.
/// Process startup, exit, discovery, and human-interface entry points all use this
/// class; it does not expose a mutable registry or command object to them.</summary>
internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>Retire a phone grant's current device binding and publish one lapse notice.
    /// The notice is a separate safety fact: it never changes grant authority and the
    /// caller must still observe the existing talking-choice rejection separately.</summary>
    internal NativePhoneLapseOutcome PublishPhoneLeaseLapseNotice(NativePhoneTrainGrant grant)
    {
        // A null grant throws here, before the lock is taken, rather than producing an outcome.
        ArgumentNullException.ThrowIfNull(grant);
        lock (gate)
        {
            // A lifetime refusal ends the call before any binding lookup, so no proofs are
            // touched.
            if (HostedOwnerLifetimeRefusal() is { } lifetime)
                return NativePhoneLapseOutcome.Ended(lifetime);
            // Matching can retire the binding's proofs when it finds drift, so even a refused
            // lapse notice may leave the device binding unusable.
            var refusal = MatchPhoneBindingLocked(grant, out var match);
            if (refusal is not null)
                return NativePhoneLapseOutcome.Ended(refusal);
            // When the match returns no refusal, the binding is set, so its train control is
            // present.
            var control = match!.Train;
            var name = PhysicalTrainName(control.Definition.TrainId, null);
            // The last known block is optional; the block name is filled in only when a block id
            // was found.
            var block = SafetyLocationLocked(control, null);
            var reason = new NativeSafetyNoticeFacts(control.Definition.TrainId, name, "board-lease-lapsed", "phone_control_lapsed", "none")
            {
                LastBlockName = block is { } blockId ? PhysicalBlockName(blockId) : null,
                LastBlockId = block
            };
            // The rules decide severity and which audiences (throttle, dispatcher) receive the
            // notice; the grant itself is never changed here.
            var decision = safetyRules.Announce(reason, PhysicalOperatingTime(OwnerNow()));
            // A notice addressed to nobody is not stored and the control revision is left
            // unchanged.
            if (!decision.Anywhere) return NativePhoneLapseOutcome.Completed("notice_not_addressed");
            // The sequence is pre-incremented, so each published notice gets a number one higher
            // than the previous one. The Throttle flag later decides whether the phone board shows
            // it.
            control.SafetyNotice = new NativeSafetyStopNotice(
                control.Definition.TrainId, name, "phone_control_lapsed",
                NativeSafetyStopNotice.ComposeLapseNotice(name), decision.Severity,
                decision.Throttle, decision.Dispatcher, false, "none", OwnerNow(),
                ++safetyNoticeSequence);
            // Bumped only when a notice was actually stored on the control.
            controlRevision++;
            return NativePhoneLapseOutcome.Completed("notice_published");
        }
    }
    /// <summary>The phone-grant issuer's one and only grant mutation. A nonnull refusal is from
    /// <paramref name="issuerAuthorization"/>; an unauthorized structural refusal is its distinct
    /// accepted-issuer state, never the uniform no-grant result. A created grant binds a physical
    /// device to exactly the current trackside engineer/hostler activity for one train, exposes no
    /// session, lease, schedule, or engine command, and expires independently after twelve hours.</summary>
    internal NativePhoneTrainGrantResult IssuePhoneTrainGrant(
        Guid issuerActor, Guid trainId, string role, Func<string?> issuerAuthorization)
    {
        // Argument checks run before any lock; each bad input maps to its own fixed refusal reason
        // instead of throwing.
        ArgumentNullException.ThrowIfNull(issuerAuthorization);
        if (issuerActor == Guid.Empty) return PhoneGrantRefused("native_physical_startup_request_invalid");
        if (trainId == Guid.Empty) return PhoneGrantRefused("pairing_session_only_refused");
        // Role matching ignores case: "engineer" becomes "Engineer", and any role other than
        // engineer or hostler is refused.
        string? normalizedRole = NormalizePhoneTrainRole(role);
        if (normalizedRole is null) return PhoneGrantRefused("phone_role_not_integrated");
        PhoneGrantCapture? first;
        string? firstReason;
        lock (gate)
        {
            // The first capture records every native fact the grant will depend on; it is compared
            // with the second capture after the callback.
            firstReason = CapturePhoneTrainLocked(issuerActor, trainId, normalizedRole, out first);
        }
        if (firstReason is not null || first is null)
            return PhoneGrantRefused(firstReason ?? "native_physical_authority_changed");
        // Main-process or pairing-token work is outside one native physical authority. Both blocking
        // evaluations stay strictly separated from the same-instant physical mutation below.
        string? argumentReason = issuerAuthorization();
        lock (gate)
        {
            // The callback's refusal is returned only after re-entering the lock, and it wins over
            // any native check.
            if (argumentReason is not null) return PhoneGrantRefused(argumentReason);
            // Recapturing and requiring an identical capture means that any change while the
            // callback ran refuses the grant. For example, a lease generation moving from 3 to 4
            // refuses it, and nothing is half-written.
            var refusal = CapturePhoneTrainLocked(issuerActor, trainId, normalizedRole, out var second);
            if (refusal is not null || second is null)
                return PhoneGrantRefused(refusal ?? "native_physical_authority_changed");
            if (!SamePhoneCapture(first, second))
                return PhoneGrantRefused("native_physical_authority_changed");
            var now = OwnerNow();
            var grant = new NativePhoneTrainGrant(
                Guid.NewGuid(), issuerActor, second.DelegatingActor, trainId, normalizedRole,
                second.RegistrationId, second.SessionId, second.LeaseGeneration, second.ControlTenure,
                checked(now.ToUnixTimeSeconds() + 43200), second.EngineerJobId, second.EngineerAssignmentGeneration,
                second.HostlerJobId, second.HostlerAssignmentGeneration);
            // The binding is keyed by the fresh device id and keeps the issuer's callback, so a
            // later evaluation without an explicit callback reuses it. The fresh device proof must
            // stay valid for every later match.
            phoneBindings[grant.DeviceId] = new NativePhoneDeviceBinding
            {
                Grant = grant, Train = second.Train, Lease = second.Lease,
                IssuerAuthorization = issuerAuthorization, DeviceProof = new SourceTenureProof(),
                LayoutSource = second.LayoutSource, LayoutSourceProof = second.LayoutSourceProof
            };
            return new NativePhoneTrainGrantResult(true, grant);
        }
    }

    /// <summary>The URL-entry and WiThrottle finalizer's current, side-effect-free grant check.
    /// An explicit nonnull authorization is required to validate an old grant alone; otherwise both
    /// the session's current governed identity and the exact native printed-address binding must match.</summary>
    internal NativePhoneTrainGrantCurrentResult EvaluatePhoneTrainGrant(
        NativePhoneTrainGrant? grant, Func<string?>? issuerAuthorization = null)
    {
        // A null grant is reported as not current instead of throwing.
        if (grant is null) return PhoneGrantNotCurrent("native_physical_authority_changed");
        Func<string?>? current;
        lock (gate)
        {
            var bindingRefusal = MatchPhoneBindingLocked(grant, out var binding);
            if (bindingRefusal is not null) return PhoneGrantNotCurrent(bindingRefusal);
            // An explicit callback replaces the one stored at issue; otherwise the stored one is
            // used.
            current = issuerAuthorization ?? binding!.IssuerAuthorization;
        }
        // A live owner/user/source check may be blocked; revalidate every native fact afterward.
        var argumentReason = current?.Invoke();
        lock (gate)
        {
            if (argumentReason is not null) return PhoneGrantNotCurrent(argumentReason);
            // Every binding fact is matched again after the callback, because the callback ran
            // without the lock. The result carries no grant or binding, only yes or no with a
            // reason.
            var bindingRefusal = MatchPhoneBindingLocked(grant, out _);
            return bindingRefusal is null
                ? new NativePhoneTrainGrantCurrentResult(true)
                : PhoneGrantNotCurrent(bindingRefusal);
        }
    }

    /// <summary>The same exact grant issuer's one current physical-binding revoke mutation.
    /// Other actors, an older grant, or a changed native binding retire nothing for the caller.</summary>
    internal NativePhoneTrainGrantResult RevokePhoneTrainGrant(
        Guid issuerActor, NativePhoneTrainGrant? grant, Func<string?> issuerAuthorization)
    {
        ArgumentNullException.ThrowIfNull(issuerAuthorization);
        if (grant is null || issuerActor == Guid.Empty)
            return PhoneGrantRefused("native_physical_startup_request_invalid");
        lock (gate)
        {
            // A binding that is already gone or replaced counts as a successful revoke with
            // nothing to retire. A closed pairing admission or a different issuer is refused
            // instead.
            var issuerRefusal = MatchPhoneGrantIssuerLocked(issuerActor, grant, out _);
            if (issuerRefusal == "native_physical_authority_changed") return new NativePhoneTrainGrantResult(true, grant);
            if (issuerRefusal is not null) return PhoneGrantRefused(issuerRefusal);
        }
        // The issuer callback runs outside the lock; the binding is looked up again afterward, and
        // the retirement steps run only if it is still the same object.
        var argumentReason = issuerAuthorization();
        lock (gate)
        {
            if (argumentReason is not null) return PhoneGrantRefused(argumentReason);
            var refusal = MatchPhoneGrantIssuerLocked(issuerActor, grant, out var binding);
            if (refusal == "native_physical_authority_changed") return new NativePhoneTrainGrantResult(true, grant);
            if (refusal is not null) return PhoneGrantRefused(refusal);
            // Proofs are retired and the assignment and client are wound down while the binding is
            // still registered; the dictionary entry is removed last.
            RetirePhoneBindingProofsLocked(binding!);
            WithdrawPhoneAssignmentLocked(binding!);
            KickPhoneClientRetirementLocked(binding!);
            phoneBindings.Remove(binding!.Grant.DeviceId);
            return new NativePhoneTrainGrantResult(true, grant);
        }
    }

    /// <summary>
    /// Clearing the admission flag first makes every later capture, match or issuer check return
    /// "pairing_closed" even before the bindings are gone.
    /// </summary>
    internal void ClosePhonePairingAdmission()
    {
        HostedCabSourceHandle? source;
        lock (gate)
        {
            phonePairingAdmissionOpen = false;
            InvalidatePhoneBindingsLocked();
            phoneConnectionProof?.Retire();
            phoneInputProof?.Retire();
            // Keys are copied to an array so entries can be removed without invalidating the
            // enumeration.
            foreach (var deviceId in phoneBindings.Keys.ToArray())
                phoneBindings.Remove(deviceId);
            // The source is detached under the lock but retired outside it; its asynchronous
            // retirement is handed to the drain tracker.
            source = phoneSource; phoneSource = null;
        }
        if (source is not null) TrackPhoneDrain(RetireHostedCabSourceAsync(source));
    }

    internal ConsistAddressPoolSnapshot SnapshotPhoneAddressPool()
    {
        // The world snapshot is taken under the gate so it is consistent with other owner changes.
        lock (gate) return world.SnapshotAddressPool();
    }

    /// <summary>Project the exact native printed-address phone surface: all native throttle
    /// assignments from current validated consist facts, the exact grant address only, a
    /// narrow authority result, no session identity, locomotive control, lease, or token.</summary>
    internal NativePhoneThrottleBoardResult ProjectPhoneThrottleBoard(NativePhoneTrainGrant grant, string cabDisplay)
    {
        if (grant is null)
            return NativePhoneThrottleBoardResult.Refused("native_physical_authority_changed");
        lock (gate)
        {
            // A failed match refuses the board, and may already have retired that binding's
            // proofs.
            if (MatchPhoneBindingLocked(grant, out var binding) is { } reason)
                return NativePhoneThrottleBoardResult.Refused(reason);
            var pass = world.Capture();
            // The world's train must still carry the grant's registration, and its consist must
            // point back to the same train and registration. Otherwise the board reports the
            // address as unregistered.
            if (!pass.Trains.TryGetValue(grant.TrainId, out var train) ||
                train.RegistrationId != grant.RegistrationId || train.RegistrationId == Guid.Empty)
                return NativePhoneThrottleBoardResult.Refused("virtual_address_not_registered");
            if (!pass.Consists.TryGetValue(train.ConsistId, out var consist) ||
                consist.Binding.RegistrationId != grant.RegistrationId ||
                consist.Binding.Definition.TrainId != grant.TrainId)
                return NativePhoneThrottleBoardResult.Refused("virtual_address_not_registered");
            var definition = consist.Binding.Definition;
            var realAddress = CurrentLeadDccAddress(definition);
            var powerConnection = CurrentLeadPowerUnit(definition);
            // The throttle channel prefers a non-empty throttle-bus connection, then a non-empty
            // output connection, else none. For example, an empty bus id with output X gives X.
            Guid? channelConnection = definition.ThrottleBusConnectionId is { } bus && bus != Guid.Empty
                ? bus
                : definition.OutputConnectionId is { } output && output != Guid.Empty
                    ? output : null;
            // The command connection prefers the lead power unit's non-empty connection, then the
            // consist's output connection.
            Guid? commandConnection = powerConnection?.ConnectionId is { } lead && lead != Guid.Empty
                ? lead
                : definition.OutputConnectionId is { } commandOutput && commandOutput != Guid.Empty
                    ? commandOutput : null;
            // BackwardByDefault is the nullable negation of the lead's facing. A lead facing
            // forward gives false, a lead facing backward gives true, and no lead gives null.
            var assignment = new NativePhoneThrottleAssignment(
                VirtualAddress: definition.VirtualAddress,
                ConsistId: definition.ConsistId.ToString("D"),
                ConsistName: definition.Name,
                CabDisplay: cabDisplay,
                DeviceId: grant.DeviceId,
                TrainId: grant.TrainId,
                RealDccAddress: realAddress,
                ThrottleBusConnectionId: channelConnection,
                OutputConnectionId: commandConnection,
                BackwardByDefault: !(powerConnection?.FacingForward),
                SafetyNotice: PhoneSafetyNoticeLocked(grant.TrainId))
            {
                RuleNotices = Notifications.Deliverable(grant.TrainId).Select(NativeRuleNotificationDelivery.Project).ToArray()
            };
            // The board holds exactly one assignment and one consist, with empty extra-address and
            // cab-candidate lists. The phone sees only the grant's own address.
            return NativePhoneThrottleBoardResult.Current(new NativePhoneThrottleBoard(
                [assignment], definition.VirtualAddress, Array.Empty<int>(),
                [new NativePhoneThrottleConsist(
                    definition.ConsistId.ToString("D"), definition.Name, definition.VirtualAddress)],
                Array.Empty<NativePhoneThrottleCabCandidate>(), OwnerSessionId: grant.OwnerSessionId,
                LeaseGeneration: grant.LeaseGeneration));
        }
    }

    private NativePhoneSafetyNotice? PhoneSafetyNoticeLocked(Guid trainId)
    {
        // Only a stored notice whose Throttle flag is set reaches the phone; notices meant only
        // for the dispatcher return null.
        if (!controls.TryGetValue(trainId, out var control) ||
            control.SafetyNotice is not { Throttle: true } notice)
            return null;
        return new NativePhoneSafetyNotice(
            notice.TrainId, notice.TrainName, notice.Text, notice.Cause, notice.Severity,
            notice.LostPosition, notice.StopKind, notice.AtUtc, notice.Sequence);
    }

    internal static ConsistPowerUnit? CurrentLeadPowerUnit(SoftwareConsistDefinition definition)
    {
        // The first power unit whose loco id equals the current lead is returned; no lead, or a
        // lead not listed among the units, gives null.
        var lead = CurrentLeadLocoId(definition);
        if (lead is not { } leadId) return null;
        foreach (var unit in definition.PowerUnits)
            if (unit.LocoId == leadId) return unit;
        return null;
    }

    internal static int? CurrentLeadDccAddress(SoftwareConsistDefinition definition)
    {
        var leadUnit = CurrentLeadPowerUnit(definition);
        // An address is reported only for a connected lead with a value from 1 to 10239; 0, 10240
        // or a unit without a connection gives null.
        return leadUnit is { WithoutConnection: false, RealDccAddress: >= 1 and <= 10239 }
            ? leadUnit.RealDccAddress : null;
    }

    private string? CapturePhoneTrainLocked(
        Guid issuerActor, Guid trainId, string role, out PhoneGrantCapture? capture)
    {
        // The capture stays null on every refusal path, and the checks run in order with the first
        // failure returned.
        capture = null;
        if (!phonePairingAdmissionOpen) return "pairing_closed";
        RuntimeSourceAdmission? source;
        // Availability and source failures of these two exception types become refusal reasons
        // taken from their messages; other exceptions propagate.
        try { RequireAvailable(); RequireSource(); source = files.CaptureRuntimeSourceTenure(input); }
        catch (InvalidDataException error) { return error.Message; }
        catch (InvalidOperationException error) { return error.Message; }
        if (source?.Proof is not { IsValid: true }) return "native_physical_source_changed";
        if (controlEnding) return "native_physical_control_ending";
        if (!controlActive) return "native_physical_control_inactive";
        // The issuer must be the actor currently holding control of this train.
        if (!controls.TryGetValue(trainId, out var control) || control.Actor != issuerActor)
            return "native_physical_control_claim_required";
        var controlRefusal = TrainDrivability.Refusal(control.Definition);
        if (controlRefusal is not null) return controlRefusal;
        var snapshot = authority.Snapshot;
        // The authority snapshot must belong to this session, have a positive lease generation, be
        // bound to this exact lease object, and be current for this runtime and layout.
        if (snapshot.SessionId != SessionId || snapshot.LeaseGeneration <= 0 ||
            !ReferenceEquals(snapshot.NativeBinding, lease) ||
            !authority.IsCurrentNativeBinding(lease, Scope.RuntimeId, Scope.LayoutId))
            return "native_physical_authority_changed";
        var pass = world.Capture();
        if (!pass.Trains.TryGetValue(trainId, out var train) || train.RegistrationId == Guid.Empty)
            return "virtual_address_not_registered";
        Guid? engineerJobId = null;
        long? engineerGeneration = null;
        Guid? hostlerJobId = null;
        long? hostlerGeneration = null;
        // A hostler grant requires an active hostler job held by the issuer. An engineer grant
        // takes the first non-terminal physical job found for the train, and leaves both engineer
        // fields null when there is none.
        if (role == "Hostler")
        {
            var job = ActiveHostler(trainId);
            if (job is null) return "phone_role_not_integrated";
            if (job.Actor != issuerActor) return "simulation_hostler_assignment_required";
            hostlerJobId = job.State.HostlerJobId;
            hostlerGeneration = job.State.AssignmentGeneration;
        }
        else if (physicalJobs.Values.FirstOrDefault(row => row.State.Plan.TrainId == trainId && !JobTerminal(row.State.Stage)) is { } engineerJob)
        {
            engineerJobId = engineerJob.State.JobId;
            engineerGeneration = engineerJob.State.AssignmentGeneration;
        }
        var request = PhoneJobRequest(trainId, engineerJobId, engineerGeneration, hostlerJobId, hostlerGeneration);
        // The collected job ids go through the same identity guard that later matches use, so a
        // grant is issued only if it would match right away.
        var identityRefusal = AdmitPhysicalJobIdentity(request, control, issuerActor);
        if (identityRefusal is not null) return identityRefusal;
        // The capture records every field that SamePhoneCapture compares, including the source and
        // its proof at this instant.
        capture = new PhoneGrantCapture
        {
            Train = control, RegistrationId = train.RegistrationId, DelegatingActor = control.Actor,
            ControlTenure = controlGeneration, LeaseGeneration = snapshot.LeaseGeneration,
            SessionId = snapshot.SessionId, Lease = lease, EngineerJobId = engineerJobId,
            EngineerAssignmentGeneration = engineerGeneration, HostlerJobId = hostlerJobId,
            HostlerAssignmentGeneration = hostlerGeneration, LayoutSource = source,
            LayoutSourceProof = source.Proof
        };
        return null;
    }

    private string? MatchPhoneBindingLocked(
        NativePhoneTrainGrant grant, out NativePhoneDeviceBinding? binding,
        BlockOccupancyTick? pass = null)
    {
        // The binding is null on early refusals, and it is also reset when the lookup fails, so
        // callers never see a mismatched binding.
        binding = null;
        if (!phonePairingAdmissionOpen) return "pairing_closed";
        RuntimeSourceAdmission? source;
        try { RequireAvailable(); RequireSource(); }
        catch (InvalidDataException error) { return error.Message; }
        if (controlEnding) return "native_physical_control_ending";
        if (!controlActive) return "native_physical_control_inactive";
        // Reference equality means a different grant object with the same device id is treated as
        // changed authority.
        if (!phoneBindings.TryGetValue(grant.DeviceId, out binding) || !ReferenceEquals(binding.Grant, grant))
        {
            binding = null;
            return "native_physical_authority_changed";
        }
        if (binding.DeviceProof is not { IsValid: true }) return "native_physical_authority_changed";
        source = binding.LayoutSource;
        // The layout source must still hold the very proof captured at issue, and that proof must
        // still be valid; otherwise the binding's proofs are retired.
        if (source is not { Proof.IsValid: true } || binding.LayoutSourceProof is not { IsValid: true }
            || !ReferenceEquals(source.Proof, binding.LayoutSourceProof))
        {
            RetirePhoneBindingProofsLocked(binding);
            return "native_physical_source_changed";
        }
        if (!controls.TryGetValue(grant.TrainId, out var control) || !ReferenceEquals(control, binding.Train))
        {
            RetirePhoneBindingProofsLocked(binding);
            return "native_physical_authority_changed";
        }
        // An actor mismatch returns a claim refusal without retiring proofs, unlike the drift
        // checks after it.
        if (control.Actor != grant.DelegatingActor || control.Actor != grant.IssuerActor)
            return "native_physical_control_claim_required";
        // Any change of control generation since issue retires the binding.
        if (controlGeneration != grant.ControlTenure)
        {
            RetirePhoneBindingProofsLocked(binding);
            return "native_physical_authority_changed";
        }
        // The supplied pass is forwarded to the world capture; the train must still carry the
        // grant's registration.
        if (!CaptureWorld(pass).Trains.TryGetValue(grant.TrainId, out var train) ||
            train.RegistrationId != grant.RegistrationId || train.RegistrationId == Guid.Empty)
        { RetirePhoneBindingProofsLocked(binding); return "virtual_address_not_registered"; }
        var snapshot = authority.Snapshot;
        // The lease must be unchanged: same session as the grant, same generation, same lease
        // object held by both owner and binding, and still current for this scope.
        if (snapshot.SessionId != SessionId || snapshot.SessionId != grant.OwnerSessionId ||
            snapshot.LeaseGeneration != grant.LeaseGeneration ||
            !ReferenceEquals(snapshot.NativeBinding, lease) ||
            !ReferenceEquals(binding.Lease, lease) ||
            !authority.IsCurrentNativeBinding(lease, Scope.RuntimeId, Scope.LayoutId))
        { RetirePhoneBindingProofsLocked(binding); return "native_physical_authority_changed"; }
        // The job ids and generations recorded in the grant are re-admitted; a refusal here also
        // retires the binding's proofs.
        var request = PhoneJobRequest(
            grant.TrainId, grant.EngineerJobId, grant.EngineerAssignmentGeneration,
            grant.HostlerJobId, grant.HostlerAssignmentGeneration);
        var identityRefusal = AdmitPhysicalJobIdentity(request, control, grant.DelegatingActor);
        if (identityRefusal is not null) RetirePhoneBindingProofsLocked(binding);
        return identityRefusal;
    }

    /// <summary>
    /// Only admission, binding identity and issuer are checked, so revoke can proceed even when the
    /// control or source has drifted.
    /// </summary>
    private string? MatchPhoneGrantIssuerLocked(
        Guid issuerActor, NativePhoneTrainGrant grant, out NativePhoneDeviceBinding? binding)
    {
        binding = null;
        if (!phonePairingAdmissionOpen) return "pairing_closed";
        if (!phoneBindings.TryGetValue(grant.DeviceId, out binding) ||
            !ReferenceEquals(binding.Grant, grant))
        {
            binding = null;
            return "native_physical_authority_changed";
        }
        return grant.IssuerActor != issuerActor ? "native_physical_control_claim_required" : null;
    }

    private PhysicalControlRequest PhoneJobRequest(
        Guid trainId, Guid? engineerJobId, long? engineerGeneration,
        Guid? hostlerJobId, long? hostlerGeneration)
    {
        // Null job ids are passed through unchanged; the identity guard decides what to do with
        // them.
        return new PhysicalControlRequest(StartupScope(), trainId) {
            // The normal path names its own trusted tenure first; anything else still reaches the
            // deliberate native guard, which fails closed rather than infer a pairing credential.
            EngineerJobId = engineerJobId, EngineerAssignmentGeneration = engineerGeneration,
            HostlerJobId = hostlerJobId, HostlerAssignmentGeneration = hostlerGeneration
        };
    }

    /// <summary>
    /// Objects are compared by reference and ids and generations by value. Each capture's source
    /// must still hold its own recorded proof, and both proofs must be valid.
    /// </summary>
    private static bool SamePhoneCapture(PhoneGrantCapture first, PhoneGrantCapture second) =>
        ReferenceEquals(first.Train, second.Train) && first.RegistrationId == second.RegistrationId &&
        first.DelegatingActor == second.DelegatingActor && first.ControlTenure == second.ControlTenure &&
        first.LeaseGeneration == second.LeaseGeneration && first.SessionId == second.SessionId &&
        ReferenceEquals(first.Lease, second.Lease) && first.EngineerJobId == second.EngineerJobId &&
        first.EngineerAssignmentGeneration == second.EngineerAssignmentGeneration &&
        first.HostlerJobId == second.HostlerJobId && first.HostlerAssignmentGeneration == second.HostlerAssignmentGeneration &&
        ReferenceEquals(first.LayoutSource, second.LayoutSource) && ReferenceEquals(first.LayoutSourceProof, second.LayoutSourceProof) &&
        ReferenceEquals(first.LayoutSource.Proof, first.LayoutSourceProof) &&
        ReferenceEquals(second.LayoutSource.Proof, second.LayoutSourceProof) &&
        first.LayoutSourceProof.IsValid && second.LayoutSourceProof.IsValid;

    private static string? NormalizePhoneTrainRole(string role) =>
        string.Equals(role, "Engineer", StringComparison.OrdinalIgnoreCase) ? "Engineer" :
        string.Equals(role, "Hostler", StringComparison.OrdinalIgnoreCase) ? "Hostler" : null;

    private static NativePhoneTrainGrantResult PhoneGrantRefused(string reason) => new(false, null, reason);
    private static NativePhoneTrainGrantCurrentResult PhoneGrantNotCurrent(string reason) => new(false, reason);

    /// <summary>
    /// A reason is kept only if it is 1 to 64 characters of lowercase letters, digits or
    /// underscores. "pairing_closed" passes, while null, empty or "Bad Reason" become the fixed
    /// stop-unconfirmed reason.
    /// </summary>
    private static string? NamedReason(string? reason)
    {
        return reason is { Length: > 0 and <= 64 } &&
            reason.All(c => c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c == '_')
            ? reason : "native_physical_stop_unconfirmed";
    }
    internal NativeSchedulePolicyRules SchedulePolicyRules => schedulePolicyRules;

    /// <summary>
    /// A run-to run takes its operation template; any other run takes its schedule.
    /// </summary>
    private AuthoredScheduleDefinition? ScheduleSource(PhysicalAutomaticRun run) =>
        run.IsRunTo ? run.OperationTemplate : run.Schedule;
    private AuthoredScheduleDefinition? WithSchedulePolicy(
        AuthoredScheduleDefinition schedule, SoftwareConsistDefinition consist,
        Guid startBlockId, NativePhysicalWorldSnapshot state, out string? refusal)
    {
        // Policy facts come from the layout definition, the schedule, the train, the composition
        // type and the start block.
        var facts = NativeSchedulePolicyFacts.For(
            input.Definition, schedule, consist.TrainId,
            PhysicalComposition(consist, state).Item1.Type, startBlockId);
        var resolved = schedulePolicyRules.Resolve(schedule, facts, OwnerNow());
        // A policy refusal wins. Otherwise, any release that is not limited to stop markers is
        // refused, and on refusal no schedule is returned.
        refusal = resolved.Refusal ??
            (resolved.Release.AtStopMarkerOnly ? null : "native_physical_schedule_release_unsupported");
        return refusal is null ? schedule.WithPolicy(resolved) : null;
    }

    /// <summary>
    /// Reserving either the destination or the complete path at start calls for a start
    /// reservation.
    /// </summary>
    private static bool NeedsStartReservation(AuthoredScheduleDefinition? schedule) =>
        schedule is not null && (schedule.ReserveDestinationAtStart || schedule.ReserveCompletePath);
    /// <summary>
    /// A complete-path reservation copies every leg; otherwise only the last leg is used, so a
    /// three-leg plan yields just its third leg, and the plan needs at least one leg.
    /// </summary>
    private static NativePhysicalScheduleLeg[] StartReservationLegs(
        NativePhysicalSchedulePlan plan, AuthoredScheduleDefinition schedule) =>
        schedule.ReserveCompletePath ? [.. plan.Legs] : [plan.Legs[^1]];

}
