/*
 * Declares private record types nested in the startup owner: one describes a physical duty
 * command, and two hold the results of ending a session, per train and overall.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private sealed partial record DispatchCapture;

    private sealed record PhysicalDutyCommand(
        string Transition,
        Guid PrincipalId,
        NativeCrewDutyPrincipalKind Kind,
        string Role,
        Guid TargetId,
        Guid? TrainId,
        long Generation,
        string Era,
        OrganizationCrewDutyTenureState? Candidate = null)
    {
        /// <summary>
        /// Defaults to true, so a command is treated as assigned unless an initializer sets it to
        /// false.
        /// </summary>
        internal bool Assigned { get; init; } = true;
    }

    private sealed record EndTrainOutcome(
        bool Confirmed,
        bool Held,
        string Reason);

    /// <summary>
    /// Maps each train control to its own end result, alongside the session's end report.
    /// </summary>
    private sealed record EndOutcome(
        PhysicalSessionEndReport Report,
        IReadOnlyDictionary<PhysicalTrainControl, EndTrainOutcome> Trains);
}
