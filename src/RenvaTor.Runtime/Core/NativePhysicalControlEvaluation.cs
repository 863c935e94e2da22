/*
 * Combines a manual safety decision with optional movement, turnout, civil and speed-limit
 * decisions into one immutable evaluation. Step, path and coupling values come from Safety, while
 * BlocksPositive, MovementReason and DispatchPlan fold the optional decisions together. A present
 * decision blocks when its Matched is null or its Rejected is not false.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.Collections.Immutable;

internal sealed record NativePhysicalControlEvaluation(
    NativePhysicalManualSafetyDecision Safety,
    NativeManualSpeedPlan? RequestPlan,
    NativeManualSpeedPlan? CandidatePlan,
    NativeTrainMovementDecision? RequestMovement,
    NativeTrainMovementDecision? CandidateMovement,
    ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)> RequestWorlds,
    ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)> CandidateWorlds,
    SourceTenureProof WorldProof,
    Guid? CurrentBlockId = null,
    ImmutableArray<Guid> OccupiedBlockIds = default,
    long FormationGeneration = 0,
    long ControlGeneration = 0)
{
    internal NativeTurnoutSpeedDecision? TurnoutSpeed { get; init; }
    internal NativePhysicalTurnoutSpeedAdmission? TurnoutAdmission { get; init; }
    internal NativePhysicalCivilAdmission? CivilAdmission { get; init; }
    internal NativeCivilSpeedDecision? CivilSpeed { get; init; }
    internal NativeTrainSpeedLimitDecision? RequestSpeedLimit { get; init; }
    internal NativeTrainSpeedLimitDecision? CandidateSpeedLimit { get; init; }
    internal const string MovementAuthorityRequired = "native_physical_movement_authority_required";
    /// <summary>
    /// When set, this refusal blocks positive movement and is reported ahead of every other reason.
    /// </summary>
    internal string? MovementAuthorityRefusal { get; init; }
    internal int RequestedStep => Safety.RequestedStep;
    internal int AllowedStep => Safety.AllowedStep;
    internal bool AllowedForward => Safety.AllowedForward;
    /// <summary>
    /// Falls back to the safety reason only when no movement check blocks.
    /// </summary>
    internal string Reason => MovementReason ?? Safety.Reason;
    internal ImmutableArray<NativePhysicalManualPathSegment> Path => Safety.Path;
    /// <summary>
    /// A stop is required when safety demands it or any movement check blocks.
    /// </summary>
    internal bool RequiresStop => Safety.RequiresStop || BlocksPositive;
    internal Guid? CouplingCutId => Safety.CouplingCutId;
    internal double? CouplingDistanceMm => Safety.CouplingDistanceMm;
    /// <summary>
    /// A missing CandidateMovement does not block here; only a present one with Rejected true or
    /// null does, or a candidate plan that cannot dispatch.
    /// </summary>
    internal bool BlocksPositive => MovementAuthorityRefusal is not null
        || TurnoutSpeed is { Matched: null }
        || CivilSpeed is { Matched: null }
        || RequestSpeedLimit is { Matched: null }
        || CandidateSpeedLimit is { Matched: null }
        || RequestMovement is { Rejected: not false }
        || CandidatePlan is not null
            && (CandidateMovement is { Rejected: not false } || !CandidatePlan.CanDispatch);
    /// <summary>
    /// Checks run in the same order as BlocksPositive and the first failing one supplies the
    /// reason, so a refusal hides an unmatched turnout reason.
    /// </summary>
    internal string? MovementReason
        => MovementAuthorityRefusal
            ?? (TurnoutSpeed is { Matched: null } turnout
                ? turnout.Reason
                : CivilSpeed is { Matched: null } civil
                    ? civil.Reason
                    : RequestSpeedLimit is { Matched: null } requestLimit
                        ? requestLimit.Reason
                        : CandidateSpeedLimit is { Matched: null } candidateLimit
                            ? candidateLimit.Reason
                            : RequestMovement is { Rejected: not false } requestMovement
                                ? requestMovement.Reason
                                : CandidatePlan is not null && CandidateMovement is { Rejected: not false } candidateMovement
                                    ? candidateMovement.Reason
                                    : CandidatePlan is { CanDispatch: false } plan ? plan.Reason : null);
    /// <summary>
    /// With a candidate plan there is no fallback to the request plan. Example: no blocks,
    /// RequestPlan dispatchable, RequestMovement.Rejected false, one request world and proof
    /// present, no candidate, yields RequestPlan.
    /// </summary>
    internal NativeManualSpeedPlan? DispatchPlan => BlocksPositive
        || RequestPlan is null
        || RequestMovement?.Rejected is not false
        || RequestWorlds.IsDefaultOrEmpty
        || WorldProof is null
        ? null
        : CandidatePlan is not null
            ? CandidatePlan.CanDispatch
              && CandidateMovement?.Rejected is false
              && !CandidateWorlds.IsDefaultOrEmpty
                ? CandidatePlan
                : null
            : RequestPlan.CanDispatch
                ? RequestPlan
                : null;
}
