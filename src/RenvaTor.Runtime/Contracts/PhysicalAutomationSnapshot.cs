using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Deterministic physical flagman and selector diagnostics.</summary>
/// <param name="TickSequence">Completed simulation tick that produced this snapshot.</param>
/// <param name="SourceSha256">SHA-256 digest encoded as lowercase hexadecimal.</param>
/// <param name="RuleCount">Compiled physical rule count.</param>
/// <param name="FlagmanCount">Current enabled flagman instance count.</param>
/// <param name="DisabledRuleCount">Current disabled rule count.</param>
/// <param name="DisabledRuleIds">Bounded current rule identities listed authoritatively disabled.</param>
/// <param name="Flagmen">Current bounded observations.</param>
/// <param name="RecentDecisions">Recent bounded structured decisions.</param>
/// <param name="FaultReason">Projection fault or empty when the snapshot succeeded.</param>
/// <param name="Truncated">True when bounded collections omitted additional items.</param>
public sealed record PhysicalAutomationSnapshot(
    long TickSequence,
    string SourceSha256,
    int RuleCount,
    int FlagmanCount,
    int DisabledRuleCount,
    ImmutableArray<Guid> DisabledRuleIds,
    ImmutableArray<PhysicalFlagmanObservation> Flagmen,
    ImmutableArray<PhysicalAutomationDecision> RecentDecisions,
    string FaultReason,
    bool Truncated)
{
    /// <summary>Authoring warnings copied from the saved project.</summary>
    public ImmutableArray<string> AuthoringWarnings { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>Panel control observations.</summary>
    public ImmutableArray<PanelControlObservation> Controls { get; init; } = ImmutableArray<PanelControlObservation>.Empty;

    /// <summary>Bounded per-rule evaluator charge.</summary>
    public ImmutableArray<PhysicalRuleWorkLimit> WorkLimitedRules { get; init; } = ImmutableArray<PhysicalRuleWorkLimit>.Empty;
};
