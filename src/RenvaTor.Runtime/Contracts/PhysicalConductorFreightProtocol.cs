/*
 * Checks a driver-side conductor freight command before it is acted on, and declares the request,
 * result and control-block records it uses. ValidRequest first rejects missing identifiers,
 * out-of-range revisions and generations, or an unknown action. It then requires the request to
 * equal a copy rebuilt from its own constructor members. Finally, each action gets its own shape
 * check, which delegates to ValidAnchored, ValidPosition, ValidPlan with ValidOrder, and
 * ValidExecution.
 */
using System;
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Bounded physical proposal protocol for the driver-side conductor
/// (Conductor Authority Implementation Phase v1).
/// </summary>
public static class PhysicalConductorFreightProtocol
{
    public const string CommandPath = "/api/v1/organization-files/physical-conductor-freight/command";

    // A plan caps an order at 512 cars and itself at 32 orders, so one plan
    // crosses the wire once.
    public const int MaximumRequestBytes = 64 * 1024;
    /// <summary>
    /// 64 * 1024 is 65,536 request bytes, and 1280 * 1024 is 1,310,720 response bytes.
    /// </summary>
    public const int MaximumResponseBytes = 1280 * 1024;

    public const string Approach = "approach-conductor-cut";

    /// <summary>
    /// An action passes if the simulation protocol accepts it or it equals Approach; ValidRequest
    /// narrows this further, since its switch sends any action it does not name to false.
    /// </summary>
    public static bool IsAction(string action) =>
        SimulationConductorFreightProtocol.IsAction(action) ||
        action == Approach;

    public static bool ValidRequest(PhysicalConductorFreightRequest value)
    {
        // The revision and generation patterns reject anything below 1 and exactly long.MaxValue.
        // The nested startup request must carry an expected session and pass the startup read-path
        // check.
        if (value is null || value.Startup is null ||
            value.Startup.ExpectedSessionId is null ||
            !PhysicalStartupProtocol.ValidRequest(value.Startup, "/api/v1/organization-files/physical-startup/read") ||
            value.OperatingSessionId == Guid.Empty ||
            value.ExpectedOperationsRevision is < 1 or long.MaxValue ||
            value.EngineerJobId == Guid.Empty ||
            value.ConductorJobId == Guid.Empty ||
            value.EngineerJobId == value.ConductorJobId ||
            value.EngineerAssignmentGeneration is < 1 or long.MaxValue ||
            value.ConductorAssignmentGeneration is < 1 or long.MaxValue)
        {
            return false;
        }

        if (!IsAction(value.Action))
        {
            return false;
        }

        // Rebuilds the request from its positional members so the next check can compare the two
        // with record value equality.
        PhysicalConductorFreightRequest normal = new(
            value.Startup,
            value.OperatingSessionId,
            value.ExpectedOperationsRevision,
            value.EngineerJobId,
            value.EngineerAssignmentGeneration,
            value.ConductorJobId,
            value.ConductorAssignmentGeneration,
            value.Action,
            value.ExpectedControlRevision,
            value.Position,
            value.Plan,
            value.Execution,
            value.Confirmed);
        // Each action demands a fixed shape. For example, save-conductor-orders needs
        // ExpectedControlRevision 0, no position or execution, and Confirmed false, which are
        // exactly the constructor defaults.
        return value == normal &&
               (value.Action switch
               {
                   // The one order-plan crossing. It carries no position,
                   // no execution and no confirmation.
                   "save-conductor-orders" =>
                       value.ExpectedControlRevision == 0 &&
                       value.Position is null &&
                       value.Execution is null &&
                       !value.Confirmed &&
                       ValidPlan(value.Plan),
                   "begin-conductor-switching"
                       or "return-conductor-stop"
                       or "finish-conductor-switching" =>
                       ValidAnchored(value) &&
                       value.Plan is null &&
                       value.Execution is null,
                   // Anchored and confirmed; a cut length is optional.
                   "execute-conductor-order" =>
                       ValidAnchored(value) &&
                       value.Plan is null &&
                       ValidExecution(
                           value.Execution,
                           requireLength: false,
                           allowLength: true),
                   Approach =>
                       ValidAnchored(value) &&
                       value.Plan is null &&
                       ValidExecution(
                           value.Execution,
                           requireLength: false,
                           allowLength: false),
                   _ => false
               });
    }

    /// <summary>
    /// An anchored request needs a control revision strictly between 0 and long.MaxValue,
    /// confirmation, and a valid position.
    /// </summary>
    private static bool ValidAnchored(PhysicalConductorFreightRequest value) =>
        value.ExpectedControlRevision is > 0 and < long.MaxValue &&
        value.Confirmed &&
        ValidPosition(value.Position);

    /// <summary>
    /// The offset is in millimetres and must be finite and within 0 to 1,000,000 inclusive, so an
    /// offset of -1 or NaN fails.
    /// </summary>
    private static bool ValidPosition(PhysicalFreightPosition? position) =>
        position is not null &&
        position.EdgeId != Guid.Empty &&
        double.IsFinite(position.OffsetMm) &&
        position.OffsetMm is >= 0 and <= 1_000_000;

    private static bool ValidPlan(SimulationConductorFreightPlan? plan)
    {
        // The null checks come before the Select over OrderId so a null order cannot throw. The
        // 1,024 total counts a default CarIds as 0 cars; ValidOrder still rejects such an order
        // afterwards.
        if (plan is null || plan.Orders.IsDefault || plan.Orders.Length > 32 ||
            plan.Orders.Any(order => order is null) ||
            plan.Orders.Select(order => order.OrderId).Distinct().Count() !=
                plan.Orders.Length ||
            plan.Orders.Sum(order =>
                order.CarIds.IsDefault ? 0 : order.CarIds.Length) > 1024)
        {
            return false;
        }

        return plan.Orders.All(ValidOrder);
    }

    /// <summary>
    /// LegIndex may be -1 or any non-negative int. Instructions are capped at 240 chars with no
    /// control or surrogate chars, so any character outside the Basic Multilingual Plane is
    /// refused. CarIds must hold 1 to 512 distinct non-empty ids.
    /// </summary>
    private static bool ValidOrder(SimulationConductorFreightOrder order) =>
        order.OrderId != Guid.Empty &&
        order.LegIndex is >= -1 and <= int.MaxValue &&
        order.Action is "setout-cars" or "pickup-cars" &&
        order.CutId != Guid.Empty &&
        order.EdgeId != Guid.Empty &&
        double.IsFinite(order.OffsetMm) &&
        order.OffsetMm is >= 0 and <= 1_000_000 &&
        order.Instructions is not null &&
        order.Instructions.Length <= 240 &&
        !order.Instructions.Any(c => char.IsControl(c) || char.IsSurrogate(c)) &&
        !order.CarIds.IsDefaultOrEmpty &&
        order.CarIds.Length <= 512 &&
        order.CarIds.All(id => id != Guid.Empty) &&
        order.CarIds.Distinct().Count() == order.CarIds.Length;

    // requireLength demands a cut length; allowLength admits one. Without
    // allowLength any cut length is rejected.
    private static bool ValidExecution(
        SimulationConductorFreightExecution? execution,
        bool requireLength,
        bool allowLength = false) =>
        execution is not null &&
        execution.OrderId != Guid.Empty &&
        execution.ExpectedFreightRevision is >= 1 and < int.MaxValue &&
        execution.ExpectedFormationRevision is >= 1 and < int.MaxValue &&
        execution.Confirmed &&
        execution == new SimulationConductorFreightExecution(
            execution.OrderId,
            execution.ExpectedFreightRevision,
            execution.ExpectedFormationRevision,
            execution.CutLengthMm,
            execution.Confirmed) &&
        (execution.CutLengthMm is null
            ? !requireLength
            : allowLength &&
              double.IsFinite(execution.CutLengthMm.Value) &&
              execution.CutLengthMm is > 0 and <= 1_000_000);
}

/// <summary>
/// The optional members default to 0, null and false, which matches the shape the save action
/// requires; every anchored action must override them.
/// </summary>
public sealed record PhysicalConductorFreightRequest(
    PhysicalStartupRequest Startup,
    Guid OperatingSessionId,
    long ExpectedOperationsRevision,
    Guid EngineerJobId,
    long EngineerAssignmentGeneration,
    Guid ConductorJobId,
    long ConductorAssignmentGeneration,
    string Action,
    long ExpectedControlRevision = 0,
    PhysicalFreightPosition? Position = null,
    SimulationConductorFreightPlan? Plan = null,
    SimulationConductorFreightExecution? Execution = null,
    bool Confirmed = false);

public sealed record PhysicalConductorFreightResult(
    bool Success,
    PhysicalOperationsSnapshot? Operations,
    PhysicalFreightSnapshot? Freight,
    string? ErrorMessage);

/// <summary>
/// A block or detection point enabled through the physical boundary.
/// </summary>
public sealed record PhysicalControlBlock(
    Guid BlockId,
    string Name,
    double LengthMm,
    System.Collections.Immutable.ImmutableArray<PhysicalControlBlockEnd> Ends,
    bool Measured = true);
