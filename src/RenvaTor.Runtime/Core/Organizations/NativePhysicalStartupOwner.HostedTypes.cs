/*
 * Declares the private row, lease, tenure and disposable-hold types that
 * NativePhysicalStartupOwner uses to track hosted cab sources, their clients, address custody and
 * pending release obligations. A source row indexes its clients both by identity and by Hu string.
 * An address row wraps a custody token and derives a holder identity from it. An obligation row
 * copies an address row and the optional source and client handles when it is built, so later
 * changes to those objects do not reach it. The disposable holds use an interlocked flag so that
 * only their first Dispose call does the release work.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private sealed partial record GroundCoordinatorLease
    {
        /// <summary>
        /// Binds the nine properties in this fixed order for positional deconstruction, so callers
        /// writing var (runtime, session, …) = lease depend on it; reordering the out parameters
        /// silently swaps same-typed values such as the Guids or the two long generations.
        /// </summary>
        public void Deconstruct(
            out Guid RuntimeId,
            out Guid SessionId,
            out Guid PersonaId,
            out Guid GroundJobId,
            out long Generation,
            out string SourceSha256,
            out string OrdersSha256,
            out long ConductorGeneration,
            out long ControlGeneration)
        {
            RuntimeId = this.RuntimeId;
            SessionId = this.SessionId;
            PersonaId = this.PersonaId;
            GroundJobId = this.GroundJobId;
            Generation = this.Generation;
            SourceSha256 = this.SourceSha256;
            OrdersSha256 = this.OrdersSha256;
            ConductorGeneration = this.ConductorGeneration;
            ControlGeneration = this.ControlGeneration;
        }
    }
    /// <summary>
    /// Clients and ClientsByHu are separate dictionaries that this class does not keep in step, so
    /// code that adds or removes a client has to update both.
    /// </summary>
    private sealed class HostedSourceRow(HostedCabSourceHandle handle)
    {
        internal HostedCabSourceHandle Handle => handle;
        internal Dictionary<Guid, HostedClientRow> Clients { get; } = [];
        /// <summary>
        /// Ordinal comparison makes Hu keys case-sensitive: "ab" and "AB" are two distinct entries.
        /// </summary>
        internal Dictionary<string, Guid> ClientsByHu { get; } = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// The two pending turnout fields are plain mutable fields that start null, and this class does
    /// no locking around them.
    /// </summary>
    private sealed class HostedClientRow(HostedCabClientHandle handle)
    {
        internal HostedCabClientHandle Handle => handle;
        internal Guid? PendingTurnoutRequestId;
        internal string? PendingTurnoutResourceId;
    }
    /// <summary>
    /// Most values are read through the custody token, but the client tenure and Hu are passed in
    /// separately and are not taken from it.
    /// </summary>
    private sealed class HostedAddressRow(
        HostedCabCustodyToken token,
        SoftwareConsistDefinition definition,
        Guid clientTenureId,
        string hu)
    {
        internal HostedCabCustodyToken Token => token;
        internal SoftwareConsistDefinition Definition => definition;
        internal Guid RegistrationId => token.RegistrationId;
        internal Guid TrainId => token.TrainId;
        internal int VirtualAddress => token.VirtualAddress;
        internal long CustodyGeneration => token.CustodyGeneration;
        internal Guid SourceIdentity => token.SourceIdentity;
        internal Guid ClientIdentity => token.ClientIdentity;
        internal Guid ClientTenureId => clientTenureId;
        internal string Hu => hu;
        /// <summary>
        /// Starts empty and compares entries ordinally, so case differences make separate dials.
        /// </summary>
        internal HashSet<string> Dials { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Builds a new holder value on each call from the tenure, Hu, custody generation,
        /// registration and client identity of this row.
        /// </summary>
        internal HostedCabHolderIdentity Holder() => new(
            ClientTenureId,
            Hu,
            CustodyGeneration,
            RegistrationId,
            ClientIdentity);
    }
    private sealed class HostedObligationRow
    {
        internal HostedObligationRow(
            HostedAddressRow live,
            HostedCabSourceHandle? source,
            HostedCabClientHandle? client)
        {
            // Each construction gets a fresh id, so two obligations built from the same address
            // row are still distinct.
            ObligationId = Guid.NewGuid();
            TokenIdentity = live.Token.Identity;
            RegistrationId = live.RegistrationId;
            TrainId = live.TrainId;
            VirtualAddress = live.VirtualAddress;
            CustodyGeneration = live.CustodyGeneration;
            Definition = live.Definition;
            SourceIdentity = live.SourceIdentity;
            ClientIdentity = live.ClientIdentity;
            // With no source handle, the three connection Guids become Guid.Empty and the three
            // source proofs stay null.
            ConnectionId = source?.ConnectionId ?? Guid.Empty;
            ConnectionEpoch = source?.ConnectionEpoch ?? Guid.Empty;
            InputEpoch = source?.InputEpoch ?? Guid.Empty;
            ConnectionProof = source?.ConnectionProof;
            InputProof = source?.InputProof;
            ClientProof = client?.ClientProof;
            // A client handle, when given, takes priority for tenure and Hu; for example, a live
            // row with Hu "a" and a client with Hu "b" gives Hu "b", and without a client it gives
            // "a".
            ClientTenureId = client?.ClientTenureId ?? live.ClientTenureId;
            Hu = client?.Hu ?? live.Hu;
            Holder = live.Holder();
            // Status starts as "pending"; the setter accepts any string.
            Status = "pending";
        }
        internal Guid ObligationId { get; }
        /// <summary>
        /// AttemptId is not set by the constructor, so it stays Guid.Empty until it is assigned.
        /// </summary>
        internal Guid AttemptId { get; set; }
        internal Guid TokenIdentity { get; }
        internal Guid RegistrationId { get; }
        internal Guid TrainId { get; }
        internal int VirtualAddress { get; }
        internal long CustodyGeneration { get; }
        internal SoftwareConsistDefinition Definition { get; }
        internal Guid SourceIdentity { get; }
        internal Guid ClientIdentity { get; }
        internal Guid ConnectionId { get; }
        internal Guid ConnectionEpoch { get; }
        internal Guid InputEpoch { get; }
        internal SourceTenureProof? ConnectionProof { get; }
        internal SourceTenureProof? InputProof { get; }
        internal SourceTenureProof? ClientProof { get; }
        internal Guid ClientTenureId { get; }
        internal string Hu { get; }
        internal HostedCabHolderIdentity Holder { get; }
        internal string Status { get; set; }
        internal string? Reason { get; set; }
        internal NativeManualControlResult? Stop { get; set; }
        internal Task<HostedCabReleaseResult>? Attempt { get; set; }
        internal bool ContestedAtStart { get; set; }
        internal HostedRegistrationStopContext? StopContext { get; set; }
    }
    private sealed class HostedRegistrationStopContext
    {
        internal HostedRegistrationStopContext(
            Guid registrationId,
            SoftwareConsistDefinition definition,
            bool explicitHumanStop,
            HostedStopTenure tenure)
        {
            Id = Guid.NewGuid();
            RegistrationId = registrationId;
            Definition = definition;
            ExplicitHumanStop = explicitHumanStop;
            Tenure = tenure;
            // RunContinuationsAsynchronously makes code awaiting Completion.Task run off the
            // thread that sets the result, so setting the result does not run those awaiters
            // inline on that thread.
            Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        internal Guid Id { get; }
        internal Guid RegistrationId { get; }
        internal SoftwareConsistDefinition Definition { get; }
        internal bool ExplicitHumanStop { get; }
        internal HostedStopTenure Tenure { get; }
        internal TaskCompletionSource<NativeManualControlResult> Completion { get; }
        internal PhysicalTrainControl? Train { get; set; }
        internal Task? Pending { get; set; }
        internal bool SafetyArmed { get; set; }
        internal bool HostedArmed { get; set; }
    }
    /// <summary>
    /// A readonly struct that snapshots source and client tenure in one of three ways: from live
    /// handles, from an obligation, or from a single phone subject.
    /// </summary>
    private readonly struct HostedStopTenure
    {
        internal HostedStopTenure(HostedCabSourceHandle source, HostedCabClientHandle client)
        {
            RuntimeId = source.RuntimeId;
            SessionId = source.SessionId;
            SourceIdentity = source.Identity;
            ConnectionId = source.ConnectionId;
            ConnectionEpoch = source.ConnectionEpoch;
            InputEpoch = source.InputEpoch;
            ConnectionProof = source.ConnectionProof;
            InputProof = source.InputProof;
            ClientIdentity = client.Identity;
            ClientTenureId = client.ClientTenureId;
            Hu = client.Hu;
            ClientProof = client.ClientProof;
        }
        /// <summary>
        /// An obligation keeps no runtime or session id, so both start as Guid.Empty; their init
        /// accessors let a caller fill them in with an object initializer or a with expression.
        /// </summary>
        internal HostedStopTenure(HostedObligationRow obligation)
        {
            RuntimeId = Guid.Empty;
            SessionId = Guid.Empty;
            SourceIdentity = obligation.SourceIdentity;
            ConnectionId = obligation.ConnectionId;
            ConnectionEpoch = obligation.ConnectionEpoch;
            InputEpoch = obligation.InputEpoch;
            ConnectionProof = obligation.ConnectionProof;
            InputProof = obligation.InputProof;
            ClientIdentity = obligation.ClientIdentity;
            ClientTenureId = obligation.ClientTenureId;
            Hu = obligation.Hu;
            ClientProof = obligation.ClientProof;
        }
        /// <summary>
        /// One subject Guid fills the source, client and tenure identities, and the Hu is its "N"
        /// form of 32 hex digits without hyphens; the connection ids are empty and all proofs are
        /// null.
        /// </summary>
        internal HostedStopTenure(Guid phoneSubject)
        {
            RuntimeId = Guid.Empty;
            SessionId = Guid.Empty;
            SourceIdentity = phoneSubject;
            ConnectionId = Guid.Empty;
            ConnectionEpoch = Guid.Empty;
            InputEpoch = Guid.Empty;
            ConnectionProof = null;
            InputProof = null;
            ClientProof = null;
            ClientIdentity = phoneSubject;
            ClientTenureId = phoneSubject;
            Hu = phoneSubject.ToString("N");
        }
        internal Guid RuntimeId { get; init; }
        internal Guid SessionId { get; init; }
        internal Guid SourceIdentity { get; }
        internal Guid ConnectionId { get; }
        internal Guid ConnectionEpoch { get; }
        internal Guid InputEpoch { get; }
        internal SourceTenureProof? ConnectionProof { get; }
        internal SourceTenureProof? InputProof { get; }
        internal Guid ClientIdentity { get; }
        internal Guid ClientTenureId { get; }
        internal string Hu { get; }
        internal SourceTenureProof? ClientProof { get; }
    }
    /// <summary>
    /// Pairs a hardware write drain with the source and client identities captured when the drain
    /// was created.
    /// </summary>
    private sealed class HostedTurnoutRetainedDrain(
        Guid sourceIdentity,
        Guid clientIdentity,
        HardwareWriteDrain drain)
    {
        internal Guid SourceIdentity => sourceIdentity;
        internal Guid ClientIdentity => clientIdentity;
        internal HardwareWriteDrain Drain => drain;
    }
    /// <summary>
    /// State is a public mutable field, so replacing the job's state means assigning this field.
    /// </summary>
    private sealed class PhysicalHostlerJob(OrganizationHostlerJobState state)
    {
        internal OrganizationHostlerJobState State = state;
        internal Guid? Actor;
    }
    /// <summary>
    /// Record equality compares the Protection delegate by reference, so two reductions with equal
    /// data but different delegate instances are unequal.
    /// </summary>
    private sealed record RetainedSpeedLimitReduction(
        PhysicalTrainControl Train,
        PhysicalControlRequest Request,
        Guid? ScheduleRun,
        Func<string?> Protection,
        NativeDelegatedCommandContext Origin,
        SourceTenureProof Intent);
    // Released at most once; the worker waiting on the
    // SemaphoreSlim is released with it.
    private sealed class ObservationPause(SemaphoreSlim held) : IDisposable
    {
        /// <summary>
        /// Copies the primary constructor parameter into a field once, so Dispose always releases
        /// the semaphore passed at construction.
        /// </summary>
        private SemaphoreSlim held = held;
        /// <summary>
        /// Stays 0 until the first Dispose swaps it to 1.
        /// </summary>
        private int released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0)
                held.Release();
        }
    }
    /// <summary>
    /// Runs the supplied release action at most once, on whichever thread disposes first. If the
    /// action throws, the flag is already set, so a later Dispose will not retry it.
    /// </summary>
    private sealed class DispatchHold(Action release) : IDisposable
    {
        private Action release = release;
        private int released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0)
                release();
        }
    }
    /// <summary>
    /// Each hook is nullable; the long arguments of Committed and Captured carry a value chosen by
    /// the caller.
    /// </summary>
    internal sealed record OperationsSaveSeamHooks(
        Func<long, Task>? Committed,
        Func<Task>? Waiting,
        Func<long, Task>? Captured);
    /// <summary>
    /// TrainId reads through the current State, so assigning a new state changes the reported
    /// train.
    /// </summary>
    private sealed class PhysicalEngineerJob(NativePhysicalEngineerState state)
    {
        internal NativePhysicalEngineerState State = state;
        internal Guid? Actor;
        internal PhysicalAutomaticRun? Run;
        internal Guid TrainId => State.Plan.TrainId;
    }
    /// <summary>
    /// Signals the event, waits for the holder thread to finish, and only then disposes the event.
    /// Disposing before Join could leave that thread using a disposed event. Dispose must not run
    /// on the holder thread itself, because Join on the current thread never returns.
    /// </summary>
    private sealed class GateHold : IDisposable
    {
        private ManualResetEventSlim? release;
        private System.Threading.Thread? holder;
        private int released;
        public GateHold(ManualResetEventSlim release, System.Threading.Thread holder)
        {
            this.release = release;
            this.holder = holder;
        }
        public void Dispose()
        {
            // Exchange returns the earlier flag value, so only the first caller goes on; every
            // later Dispose returns here at once.
            if (Interlocked.Exchange(ref released, 1) != 0) return;
            release!.Set();
            holder!.Join();
            release.Dispose();
        }
    }
    /// <summary>
    /// Groups a stop's generation, its completion task, its cancellation source and the source
    /// admission and proof it was issued under.
    /// </summary>
    private sealed record PendingStopCommand(
        long Generation,
        Task Completion,
        CancellationTokenSource Cancellation,
        RuntimeSourceAdmission Source,
        SourceTenureProof SourceProof);
    /// <summary>
    /// The required members must be set in the object initializer; Client, Custody and
    /// CurrentWorkProof start null and can be assigned later.
    /// </summary>
    private sealed class NativePhoneDeviceBinding
    {
        internal required NativePhoneTrainGrant Grant { get; init; }
        internal required PhysicalTrainControl Train { get; init; }
        internal required NativeHardwareOperatingLease Lease { get; init; }
        internal required Func<string?> IssuerAuthorization { get; init; }
        internal required SourceTenureProof DeviceProof { get; init; }
        internal required RuntimeSourceAdmission LayoutSource { get; init; }
        internal required SourceTenureProof LayoutSourceProof { get; init; }
        internal SourceTenureProof? CurrentWorkProof { get; set; }
        internal HostedCabClientHandle? Client { get; set; }
        internal HostedCabCustodyToken? Custody { get; set; }
    }
    private sealed partial class PhoneGrantCapture
    {
        /// <summary>
        /// Object initializers must set these three required members, or the code does not compile.
        /// </summary>
        internal required PhysicalTrainControl Train { get; init; }
        internal required Guid RegistrationId { get; init; }
        internal required Guid DelegatingActor { get; init; }
    }
}
