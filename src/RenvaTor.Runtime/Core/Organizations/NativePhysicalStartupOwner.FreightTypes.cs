/*
 * Declares private immutable records that the owner class uses to pass around release failures,
 * freight admission snapshots, coupling permissions and ground coordinator leases.
 * FreightAdmission can check whether another snapshot holds the same authority while ignoring its
 * revision.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Makaretu.Dns;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// TrainId and VirtualAddress are nullable, so a failure can be recorded with either left
    /// unknown.
    /// </summary>
    private sealed record HostedReleaseFailure(Guid? TrainId, int? VirtualAddress, string Reason);
    private sealed record FreightAdmission(
        long Revision,
        long ControlGeneration,
        long TrainGeneration,
        Guid? Actor,
        bool Active,
        bool Ending,
        string? Hold,
        Func<string?> Authorization,
        int Applied,
        bool Pending,
        bool Uncertain,
        bool Stopped,
        bool DispatchPending,
        bool DispatcherPending,
        bool DirectPoint)
    {
        /// <summary>
        /// Compares every field except Revision, so snapshots taken at different revisions still
        /// match when no authority field changed. Authorization is compared as a delegate, by
        /// target and method rather than by the string it returns, so separately created delegates
        /// may differ.
        /// </summary>
        internal bool SameAuthority(FreightAdmission other) =>
            ControlGeneration == other.ControlGeneration
            && TrainGeneration == other.TrainGeneration
            && Actor == other.Actor
            && Active == other.Active
            && Ending == other.Ending
            && Hold == other.Hold
            && Authorization == other.Authorization
            && Applied == other.Applied
            && Pending == other.Pending
            && Uncertain == other.Uncertain
            && Stopped == other.Stopped
            && DispatchPending == other.DispatchPending
            && DispatcherPending == other.DispatcherPending
            && DirectPoint == other.DirectPoint;
    }
    /// <summary>
    /// Record equality here compares PickupCarIds as an ImmutableArray, which checks the underlying
    /// array reference rather than its contents.
    /// </summary>
    private sealed record FreightCouplingPermission(
        PhysicalTrainControl Train,
        Guid Actor,
        Guid CutId,
        long ControlGeneration,
        Guid AnchorId,
        long FreightRevision,
        long FormationRevision,
        ImmutableArray<Guid> PickupCarIds);
    private sealed partial record GroundCoordinatorLease(
        Guid RuntimeId,
        Guid SessionId,
        Guid PersonaId,
        Guid GroundJobId,
        long Generation,
        string SourceSha256,
        string OrdersSha256,
        long ConductorGeneration,
        long ControlGeneration);
}
