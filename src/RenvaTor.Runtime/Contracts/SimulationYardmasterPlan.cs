/*
 * Checks and compares the yardmaster's commands and train plans. ValidCommand first rejects any
 * command that carries fields meant for other roles, then applies per-action rules, and calls
 * ValidPlan whenever a plan is sent. ValidPlan checks the ordered car list and, if present, the
 * build plan; ValidBuild requires the destination blocks to partition that list in order. SamePlan
 * and its helpers compare two plans field by field, with every array compared in order. The limits
 * record at the end fixes how train limits are written to and read from JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public static class SimulationYardmasterProtocol
{
    /// <summary>
    /// Only MaximumEvents is used below, where it bounds a block's LegIndex to 0 through 63.
    /// </summary>
    public const int MaximumJobs = 128, MaximumEvents = 64;
    /// <summary>
    /// Upper bound for ValidWeightLimit; a null weight limit skips the check.
    /// </summary>
    public const double MaximumWeightGrams = 1_000_000_000;
    public const string Create = "create-yardmaster", Claim = "claim-yardmaster", Plan = "plan-yardmaster", Ready = "ready-yardmaster", Release = "release-yardmaster", Accept = "accept-yardmaster-handoff";
    public static bool IsAction(string action) => action is Create or Claim or Plan or Ready or Release or Accept;
    /// <summary>
    /// A null plan fails because the null-conditional yields null, which is not equal to false. A
    /// plan needs 1 to 511 distinct, non-empty car ids and a finite length above 0 and up to
    /// 1,000,000 mm.
    /// </summary>
    public static bool ValidPlan(SimulationYardmasterPlan plan) => plan?.CarIds.IsDefaultOrEmpty == false && plan.CarIds.Length < 512 && plan.CarIds.All(id => id != Guid.Empty) &&
        plan.CarIds.Distinct().Count() == plan.CarIds.Length && double.IsFinite(plan.LengthMm) && plan.LengthMm is > 0 and <= 1_000_000 &&
        (plan.Build is null || ValidBuild(plan.Build, plan.CarIds, plan.LengthMm));
    public static bool HasBuild(SimulationYardmasterPlan plan) => plan?.Build is not null;
    /// <summary>
    /// Two nulls match. Car order and block order matter, so the same cars in a different order do
    /// not match.
    /// </summary>
    public static bool SamePlan(SimulationYardmasterPlan? left, SimulationYardmasterPlan? right) =>
        left is not null ? right is not null && left.LengthMm == right.LengthMm && SameIds(left.CarIds, right.CarIds) && SameBuild(left.Build, right.Build) : right is null;
    public static bool ValidCommand(SimulationOperationsCommand command)
    {
        // Rejects any field that belongs to another role. Text is optional, but when present it
        // must be 1 to 240 characters, not all whitespace, and free of control and surrogate
        // characters.
        if (command.StationJobId is not null || command.StationAssignmentGeneration is not null || command.StationPlan is not null ||
            command.StationReport is not null || command.PassengerPlan is not null || command.PassengerGroupId is not null || !IsAction(command.Action) ||
            command.SessionId == Guid.Empty || command.ExpectedRevision <= 0 || command.JobId == Guid.Empty || command.YardmasterJobId is not { } yardmasterJob || yardmasterJob == Guid.Empty ||
            command.ScheduleId is not null || command.TrainId is not null || command.NpcPersonaId is not null || command.NpcEra is not null ||
            command.DispatcherRequestId is not null || command.ConductorJobId is not null || command.FreightPlan is not null ||
            command.FreightExecution is not null || command.HostlerPlan is not null || command.HostlerAssignmentGeneration is not null ||
            command.HostlerRollingStockId is not null || command.HostlerService is not null ||
            (command.Text is not null && (string.IsNullOrWhiteSpace(command.Text) || command.Text.Length > 240 || command.Text.Any(char.IsControl) || command.Text.Any(char.IsSurrogate))))
            return false;
        // Create is the only action with no assignment generation, and it must carry a valid plan.
        if (command.Action == Create)
            return ValidPlan(command.YardmasterPlan) && command.YardmasterAssignmentGeneration is null && command.InspectionId is null &&
                command.EngineerAssignmentGeneration is null;
        // Every other action needs a generation from 0 up to long.MaxValue minus 1.
        if (command.YardmasterAssignmentGeneration is not { } generation || generation < 0 || generation >= long.MaxValue)
            return false;
        // Claim and Release fall to the default arm because IsAction already passed. They may
        // carry no plan, inspection, engineer generation or text. Accept needs an engineer
        // generation of at least 1, while the yardmaster generation may be 0.
        return command.Action switch
        {
            Plan => ValidPlan(command.YardmasterPlan) && command.InspectionId is null && command.EngineerAssignmentGeneration is null,
            Ready => command.YardmasterPlan is null && command.InspectionId is { } inspection && inspection != Guid.Empty && command.EngineerAssignmentGeneration is null,
            Accept => command.YardmasterPlan is null && command.InspectionId is { } acceptedInspection && acceptedInspection != Guid.Empty &&
                command.EngineerAssignmentGeneration is { } assignment && assignment > 0 && assignment < long.MaxValue,
            _ => command.YardmasterPlan is null && command.InspectionId is null && command.EngineerAssignmentGeneration is null && command.Text is null,
        };
    }
    private static bool ValidBuild(SimulationYardmasterBuildPlan build, ImmutableArray<Guid> carIds, double lengthMm)
    {
        SimulationYardmasterTrainLimits? limits = build.Limits;
        // Each block must hold at least one car, so there can be no more blocks than cars. Both
        // label arrays must be initialised and hold at most 512 entries.
        if (build.Blocks.IsDefaultOrEmpty || build.Blocks.Length > carIds.Length || limits is null || limits.AllowedCarTypes.IsDefault || limits.AllowedRoadNames.IsDefault ||
            limits.AllowedCarTypes.Length > 512 || limits.AllowedRoadNames.Length > 512 || !ValidCarLimit(limits.MaximumCars) || !ValidLengthLimit(limits.MaximumLengthMm) ||
            !ValidWeightLimit(limits.MaximumWeightGrams) || !ValidLabels(limits.AllowedCarTypes) || !ValidLabels(limits.AllowedRoadNames))
            return false;
        HashSet<int> floors = new();
        List<Guid> flattened = new(carIds.Length);
        // Starting at int.MaxValue lets the first block use any leg, and each later block must use
        // a strictly smaller leg. For example, legs 3, 1, 0 pass, while 0, 1 or 2, 2 fail.
        int previousLeg = int.MaxValue;
        foreach (SimulationYardmasterDestinationBlock block in build.Blocks)
        {
            if (block is null || block.LegIndex is < 0 or >= MaximumEvents || block.LegIndex >= previousLeg || block.BlockId == Guid.Empty ||
                !floors.Add(block.LegIndex) || block.CarIds.IsDefaultOrEmpty || block.CarIds.Any(id => id == Guid.Empty) || block.CarIds.Distinct().Count() != block.CarIds.Length)
                return false;
            previousLeg = block.LegIndex;
            flattened.AddRange(block.CarIds);
        }
        // Concatenating the blocks' cars must reproduce the plan's car list exactly. For cars [A,
        // B, C], blocks [A] then [B, C] pass, but [B, C] then [A] fail.
        return flattened.Count == carIds.Length && flattened.SequenceEqual(carIds);
    }
    /// <summary>
    /// A null limit means no limit; a set value must lie between 1 and 512 cars.
    /// </summary>
    private static bool ValidCarLimit(int? maximumCars) => maximumCars is not { } cars || cars is > 0 and <= 512;
    private static bool ValidLengthLimit(double? maximumLengthMm) => maximumLengthMm is not { } length || (double.IsFinite(length) && length is > 0 and <= 1_000_000);
    private static bool ValidWeightLimit(double? maximumWeightGrams) => maximumWeightGrams is not { } weight || (double.IsFinite(weight) && weight is > 0 and <= MaximumWeightGrams);
    /// <summary>
    /// Each label must be 1 to 240 characters with no leading or trailing whitespace. Duplicates
    /// are found ignoring case, so "Box" together with "box" fails.
    /// </summary>
    private static bool ValidLabels(ImmutableArray<string> labels) => labels.All(label => label is { Length: > 0 and <= 240 } && label == label.Trim() && !label.Any(char.IsControl) && !label.Any(char.IsSurrogate)) && labels.Distinct(StringComparer.OrdinalIgnoreCase).Count() == labels.Length;
    /// <summary>
    /// Blocks are compared by position, including leg, block id and car order.
    /// </summary>
    private static bool SameBuild(SimulationYardmasterBuildPlan? left, SimulationYardmasterBuildPlan? right)
    {
        if (left is null) return right is null;
        // Uninitialised block arrays never match, not even each other.
        if (right is null || left.Blocks.IsDefault || right.Blocks.IsDefault || left.Blocks.Length != right.Blocks.Length || !SameLimits(left.Limits, right.Limits)) return false;
        for (int index = 0; index < left.Blocks.Length; index++)
        {
            SimulationYardmasterDestinationBlock? a = left.Blocks[index], b = right.Blocks[index];
            if (a is null || b is null || a.LegIndex != b.LegIndex || a.BlockId != b.BlockId || !SameIds(a.CarIds, b.CarIds)) return false;
        }
        return true;
    }
    /// <summary>
    /// Labels are compared in order and exactly, even though validation treats case as irrelevant
    /// for duplicates.
    /// </summary>
    private static bool SameLimits(SimulationYardmasterTrainLimits? left, SimulationYardmasterTrainLimits? right) =>
        left is not null ? right is not null && left.MaximumCars == right.MaximumCars && left.MaximumLengthMm == right.MaximumLengthMm && left.MaximumWeightGrams == right.MaximumWeightGrams && SameLabels(left.AllowedCarTypes, right.AllowedCarTypes) && SameLabels(left.AllowedRoadNames, right.AllowedRoadNames) : right is null;
    /// <summary>
    /// A default array never matches, not even another default array.
    /// </summary>
    private static bool SameIds(ImmutableArray<Guid> left, ImmutableArray<Guid> right) => !left.IsDefault && !right.IsDefault && left.SequenceEqual(right);
    private static bool SameLabels(ImmutableArray<string> left, ImmutableArray<string> right) => !left.IsDefault && !right.IsDefault && left.SequenceEqual(right);
}
/// <summary>
/// Null limits are left out when writing JSON. The two label arrays must be present when reading
/// JSON.
/// </summary>
public sealed record SimulationYardmasterTrainLimits(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? MaximumCars = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? MaximumLengthMm = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? MaximumWeightGrams = null,
    [property: JsonRequired] ImmutableArray<string> AllowedCarTypes = default,
    [property: JsonRequired] ImmutableArray<string> AllowedRoadNames = default);
