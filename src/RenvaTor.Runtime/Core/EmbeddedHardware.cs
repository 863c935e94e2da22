/*
 * Converts one simulated train-movement snapshot into a rule-expression context. The facts record
 * validates its IDs, speeds, length and speed steps, then lays them out as nested train, block and
 * command records stamped with the given time. Records for signal-speed parameters and source
 * provenance are declared alongside.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal readonly record struct NativeSignalSpeedParameters(int? Step, bool PrepareToStopAtNextSignal, bool ThroughTurnout, decimal? MaximumSpeedMph = null);
internal sealed record NativeSignalSpeedSourceProvenance(string Kind, long CatalogRevision, string SelectedCatalogDigest, string ImportedDigest);

internal sealed record NativeSimulationTrainMovementFacts(Guid TrainId, Guid? ConsistId, Guid BlockId, Guid CurrentBlockId, decimal? SpeedMph, decimal? BlockSpeedLimitMph, decimal? LengthMm, int RequestedStep, int CandidateStep)
{
    internal NativeRuleExpressionContext ToContext(DateTimeOffset at)
    {
        // Comparisons on null nullable values are false, so a missing consist, speed, limit or
        // length passes. A present consist must be non-empty, speeds non-negative, length
        // positive, and both steps within 0–128 inclusive (129 throws).
        if (TrainId == Guid.Empty || ConsistId == Guid.Empty || BlockId == Guid.Empty || CurrentBlockId == Guid.Empty || SpeedMph < 0 || BlockSpeedLimitMph < 0 || LengthMm <= 0 || RequestedStep is < 0 or > 128 || CandidateStep is < 0 or > 128) throw new InvalidDataException("train_movement_simulation_facts_invalid");
        // Train keys match case-insensitively, and the current block appears under both camelCase
        // and snake_case names.
        Dictionary<string, NativeRuleExpressionValue> train = new(StringComparer.OrdinalIgnoreCase) { ["id"] = NativeRuleExpressionValue.String(TrainId.ToString("D")), ["currentBlock"] = NativeRuleExpressionValue.String(CurrentBlockId.ToString("D")), ["current_block_id"] = NativeRuleExpressionValue.String(CurrentBlockId.ToString("D")) };
        // facts is the same dictionary as train, so the optional entries below land in the train
        // record.
        var facts = train;
        if (ConsistId is not null) facts["consistId"] = NativeRuleExpressionValue.String(ConsistId.Value.ToString("D"));
        // Chained assignment stores one number under both speed and speed_mph.
        if (SpeedMph is not null) facts["speed"] = facts["speed_mph"] = NativeRuleExpressionValue.Number(SpeedMph.Value);
        if (LengthMm is not null) facts["length_mm"] = NativeRuleExpressionValue.Number(LengthMm.Value);
        Dictionary<string, NativeRuleExpressionValue> block = new() { ["id"] = NativeRuleExpressionValue.String(BlockId.ToString("D")) };
        if (BlockSpeedLimitMph is not null) block["speedLimit"] = NativeRuleExpressionValue.Number(BlockSpeedLimitMph.Value);
        Dictionary<string, NativeRuleExpressionValue> command = new() { ["phase"] = NativeRuleExpressionValue.String("SimulatedCommandProjection"), ["requestedSpeedStep"] = NativeRuleExpressionValue.Number(RequestedStep), ["candidateSpeedStep"] = NativeRuleExpressionValue.Number(CandidateStep) };
        // Projected speed and its provenance tag exist only when a speed is known.
        if (SpeedMph is not null) { command["projectedSpeedMph"] = NativeRuleExpressionValue.Number(SpeedMph.Value); command["speedProvenance"] = NativeRuleExpressionValue.String("SimulationModel"); }
        // The root record holds train, block and command fields and is bound to the supplied
        // timestamp.
        return NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record([new("train", NativeRuleExpressionValue.Record(train)), new("block", NativeRuleExpressionValue.Record(block)), new("command", NativeRuleExpressionValue.Record(command))]), at);
    }
};
