/*
 * Defines the shape of a hostler plan, plus the fixed limits, service names and action strings
 * used to check hostler commands. ValidPlan checks edges, intervals, speed and services.
 * ValidCommand first rejects any command carrying another operation kind's fields. It then splits
 * on the action: create needs a train, a valid plan and text; record-service needs rolling stock,
 * a known service and text; every other action carries only an assignment generation.
 */
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Each From/To pair must pass Interval. From 0 to 50000 passes, while equal endpoints or a To
/// above 1,000,000 fail.
/// </summary>
public sealed record SimulationHostlerPlan(
    System.Collections.Immutable.ImmutableArray<System.Guid> TerminalEdgeIds,
    System.Guid ServiceEdgeId,
    double ServiceFromMm,
    double ServiceToMm,
    System.Guid ReadyEdgeId,
    double ReadyFromMm,
    double ReadyToMm,
    double MaximumSpeedMph,
    System.Collections.Immutable.ImmutableArray<string> RequiredServices);

/// <summary>Deterministic hostler and servicing-track protocol constants and validation.</summary>
public static class SimulationHostlerProtocol
{
    public const int MaximumJobs = 128;
    public const int MaximumTerminalEdges = 64;
    public const int MaximumEquipment = 512;
    public const int MaximumEvents = 4096;
    public const double MaximumTerminalSpeedMph = 5;
    /// <summary>
    /// ValidPlan limits RequiredServices to these four names, matched with default string equality,
    /// which is ordinal and case-sensitive, so "Fuel" is rejected.
    /// </summary>
    public static System.Collections.Immutable.ImmutableArray<string> Services { get; } =
        ["fuel", "sand", "water", "fluids"];
    public const string Create = "create-hostler";
    public const string Claim = "claim-hostler";
    public const string BeginService = "begin-hostler-service";
    public const string RecordService = "record-hostler-service";
    public const string EndService = "end-hostler-service";
    public const string Ready = "ready-hostler";
    public const string Handoff = "handoff-hostler";
    public const string Release = "release-hostler";

    public static bool IsAction(string action) =>
        action is Create or Claim or Ready or BeginService or RecordService or EndService or Handoff or Release;

    /// <summary>
    /// Duplicate terminal edges are caught by comparing the Distinct count with the length, so [A,
    /// A] fails even though both ids are nonempty. Service and ready edges may be the same id.
    /// </summary>
    public static bool ValidPlan(SimulationHostlerPlan? plan) =>
        plan is not null &&
        !plan.TerminalEdgeIds.IsDefaultOrEmpty &&
        plan.TerminalEdgeIds.Length <= MaximumTerminalEdges &&
        plan.TerminalEdgeIds.All(id => id != System.Guid.Empty) &&
        plan.TerminalEdgeIds.Distinct().Count() == plan.TerminalEdgeIds.Length &&
        plan.TerminalEdgeIds.Contains(plan.ServiceEdgeId) &&
        plan.TerminalEdgeIds.Contains(plan.ReadyEdgeId) &&
        Interval(plan.ServiceFromMm, plan.ServiceToMm) &&
        Interval(plan.ReadyFromMm, plan.ReadyToMm) &&
        double.IsFinite(plan.MaximumSpeedMph) &&
        plan.MaximumSpeedMph > 0 &&
        plan.MaximumSpeedMph <= MaximumTerminalSpeedMph &&
        !plan.RequiredServices.IsDefaultOrEmpty &&
        plan.RequiredServices.Length <= Services.Length &&
        plan.RequiredServices.All(Services.Contains) &&
        plan.RequiredServices.Distinct(System.StringComparer.Ordinal).Count() == plan.RequiredServices.Length;

    /// <summary>
    /// ExpectedRevision must be at least 1. Non-create actions need a generation from 0 to
    /// long.MaxValue minus 1, while create requires it to be null.
    /// </summary>
    public static bool ValidCommand(SimulationOperationsCommand command) =>
        command.StationJobId is null && command.StationAssignmentGeneration is null &&
        command.StationPlan is null && command.StationReport is null &&
        command.PassengerGroupId is null && command.PassengerPlan is null &&
        IsAction(command.Action) && command.SessionId != System.Guid.Empty &&
        command.ExpectedRevision > 0 && command.JobId != System.Guid.Empty &&
        command.ScheduleId is null &&
        command.NpcPersonaId is null && command.NpcEra is null &&
        command.DispatcherRequestId is null && command.ConductorJobId is null &&
        command.FreightPlan is null && command.FreightExecution is null &&
        command.YardmasterJobId is null && command.YardmasterAssignmentGeneration is null &&
        command.YardmasterPlan is null && command.InspectionId is null &&
        command.EngineerAssignmentGeneration is null &&
        (command.Action == Create
            ? command.TrainId is not null && command.TrainId != System.Guid.Empty &&
                ValidPlan(command.HostlerPlan) && command.HostlerAssignmentGeneration is null &&
                command.HostlerRollingStockId is null && command.HostlerService is null &&
                Text(command.Text)
            : command.TrainId is null && command.HostlerPlan is null &&
                command.HostlerAssignmentGeneration is >= 0 and < long.MaxValue &&
                (command.Action == RecordService
                    ? command.HostlerRollingStockId is not null && command.HostlerRollingStockId != System.Guid.Empty &&
                        Services.Contains(command.HostlerService ?? "") && Text(command.Text)
                    : command.HostlerRollingStockId is null && command.HostlerService is null &&
                        command.Text is null));

    /// <summary>
    /// The lower bound may be zero and the upper bound is inclusive. So 0 to 1,000,000 passes, 5 to
    /// 5 fails because to must exceed from, and NaN or infinity fails.
    /// </summary>
    private static bool Interval(double from, double to) =>
        double.IsFinite(from) && double.IsFinite(to) && from >= 0 && to > from && to <= 1_000_000;

    /// <summary>
    /// Rejects null, empty or whitespace-only text, text over 240 UTF-16 chars, and any control or
    /// surrogate char, so characters outside the BMP such as emoji are refused.
    /// </summary>
    private static bool Text(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 240 &&
        !value.Any(char.IsControl) && !value.Any(char.IsSurrogate);
}
