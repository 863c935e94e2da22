/*
 * Turns a signal speed decision into a JSON-persistable observation record and keeps its fields
 * consistent. TryFromDecision copies the decision's evidence rows, facts, provenance and
 * per-action bounds into a candidate and returns it only if TryValidate accepts it. CanPersist
 * reruns the same check on a record that was built some other way, such as by deserialization.
 * ForLifetime narrows a matched observation to the bounds for either the turnout route or the
 * other route. It then recomputes the scalar limits from those bounds, so the result still agrees
 * with ValidActionBounds.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

/// Validated observation of the signal speed governing a simulated movement.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationGoverningSignalSpeed(
    [property: JsonRequired] Guid SignalNodeId,
    [property: JsonRequired] Guid OutgoingEdgeId,
    [property: JsonRequired] bool Forward,
    [property: JsonRequired] bool? Matched,
    string? Reason,
    int? MechanicalMaximumStep,
    [property: JsonRequired] DateTimeOffset OperatingTimeUtc,
    string? AspectCode,
    string? AspectName,
    decimal? MaxSpeedMph,
    bool? IsStop,
    bool? IsAbsolute,
    bool? Held,
    string? SystemCode,
    [property: JsonRequired] string SourceKind,
    [property: JsonRequired] long CatalogRevision,
    string? SelectedCatalogDigest,
    string? ImportedDigest,
    [property: JsonRequired] ImmutableArray<NativeSimulationGoverningSignalEvidence> Evidence,
    bool PrepareToStopAtNextSignal = false,
    bool ThroughTurnout = false,
    Guid? PreparedStopSignalNodeId = null,
    Guid? PreparedStopOutgoingEdgeId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    ImmutableArray<NativeSignalTurnoutTraversal> TurnoutPath = default,
    decimal? AuthoredMaximumSpeedMph = null,
    ImmutableArray<NativeSignalSpeedBound>? ActionBounds = null)
{
    /// <summary>
    /// Every failure path reports this one code, so a caller learns that a record was rejected but
    /// not which rule failed.
    /// </summary>
    const string InvalidReason = "simulation_signal_speed_observation_overflow";
    /// <summary>
    /// Size caps for the evidence, action bound and turnout path arrays, plus the upper end of the
    /// mechanical step range checked in TryValidate.
    /// </summary>
    const int MaximumEvidence = 4096;
    const int MaximumBounds = 4096;
    const int MaximumTurnoutPath = 128;
    const int MaximumStep = 128;
    /// <summary>
    /// Text applies this cap to each string it checks, and it also refuses control characters.
    /// </summary>
    const int MaximumTextLength = 128;

    /// <summary>
    /// True only when TryValidate accepts the record; the reason it gives is discarded.
    /// </summary>
    internal bool CanPersist => TryValidate(out _);

    internal static bool TryFromDecision(
        Guid signalNodeId,
        Guid outgoingEdgeId,
        bool forward,
        NativeSignalSpeedDecision decision,
        out NativeSimulationGoverningSignalSpeed? observation,
        out string? reason)
    {
        // A null decision throws, while every other bad input returns false with InvalidReason.
        ArgumentNullException.ThrowIfNull(decision);
        observation = null;
        reason = null;
        // These checks run before copying, so a default or oversized evidence array never reaches
        // the builder; TryValidate repeats them on the finished record.
        if (signalNodeId == Guid.Empty
            || outgoingEdgeId == Guid.Empty
            || decision.Evidence.IsDefault
            || decision.Evidence.Length > MaximumEvidence)
        {
            reason = InvalidReason;
            return false;
        }
        var evidence = ImmutableArray.CreateBuilder<NativeSimulationGoverningSignalEvidence>(
            decision.Evidence.Length);
        foreach (var row in decision.Evidence)
        {
            // One bad evidence row rejects the whole decision, and no partial observation is
            // produced.
            if (!TryEvidence(row, out var copied))
            {
                reason = InvalidReason;
                return false;
            }
            evidence.Add(copied);
        }
        // When the decision carries no facts, every aspect field of the observation becomes null.
        var facts = decision.Facts;
        // ActionBounds is null only for a matched decision with no actions, and ForLifetime then
        // builds one bound from the scalar step, speed and flags. An unmatched decision gets an
        // array that ValidActionBounds accepts only when it is empty.
        var candidate = new NativeSimulationGoverningSignalSpeed(
            signalNodeId,
            outgoingEdgeId,
            forward,
            decision.Matched,
            decision.Reason,
            decision.MechanicalMaximumStep,
            decision.OperatingTimeUtc,
            facts?.Aspect,
            facts?.AspectName,
            facts?.MaxSpeedMph,
            facts?.IsStop,
            facts?.IsAbsolute,
            facts?.Held,
            facts?.SystemCode,
            decision.Provenance.Kind,
            decision.Provenance.CatalogRevision,
            decision.Provenance.SelectedCatalogDigest,
            decision.Provenance.ImportedDigest,
            evidence.ToImmutable(),
            decision.PrepareToStopAtNextSignal,
            decision.ThroughTurnout,
            AuthoredMaximumSpeedMph: decision.MaximumSpeedMph,
            ActionBounds: decision.Matched != true || !decision.Actions.IsEmpty
                ? decision.Actions
                    .Select(action => new NativeSignalSpeedBound(
                        action.Step,
                        action.PrepareToStopAtNextSignal,
                        action.ThroughTurnout,
                        action.MaximumSpeedMph))
                    .ToImmutableArray()
                : null);
        // On failure the candidate is dropped, so observation stays null and reason is set.
        if (!candidate.TryValidate(out reason))
            return false;
        observation = candidate;
        return true;
    }

    internal bool TryValidate(out string? reason)
    {
        reason = null;
        // TurnoutPath is omitted from JSON when it is default, so a default array is treated as an
        // empty path.
        var turnoutPath = TurnoutPath.IsDefault
            ? ImmutableArray<NativeSignalTurnoutTraversal>.Empty
            : TurnoutPath;
        // Lifted comparisons on nullable fields are false for null, so a missing MaxSpeedMph or
        // prepared stop id passes the sign and empty-id tests. The operating time must have a zero
        // offset and must not be MinValue.
        var invalid = !ValidActionBounds()
            || SignalNodeId == Guid.Empty
            || OutgoingEdgeId == Guid.Empty
            || string.IsNullOrWhiteSpace(SourceKind)
            || OperatingTimeUtc.Offset != TimeSpan.Zero
            || OperatingTimeUtc == DateTimeOffset.MinValue
            || Evidence.IsDefault
            || Evidence.Length > MaximumEvidence
            || !Text(Reason)
            || !Text(AspectCode)
            || !Text(AspectName)
            || !Text(SystemCode)
            || !Text(SourceKind)
            || !Text(SelectedCatalogDigest)
            || !Text(ImportedDigest)
            || MaxSpeedMph < 0m;
        // The accepted steps are null, 0 and 2 through 128. A step of 1 is rejected, along with
        // negative values and anything above MaximumStep.
        invalid = invalid || MechanicalMaximumStep is < 0 or > MaximumStep or 1;
        // A matched observation needs a step or an authored speed, and an unmatched one may carry
        // neither of them nor either flag. Prepared stop ids must come as a non-empty pair and
        // only with PrepareToStopAtNextSignal, and a turnout path requires ThroughTurnout.
        if (invalid
            || AuthoredMaximumSpeedMph < 0m
            || (Matched == true
                && MechanicalMaximumStep is null
                && AuthoredMaximumSpeedMph is null)
            || (Matched != true
                && (MechanicalMaximumStep is not null
                    || AuthoredMaximumSpeedMph is not null
                    || PrepareToStopAtNextSignal
                    || ThroughTurnout))
            || PreparedStopSignalNodeId.HasValue != PreparedStopOutgoingEdgeId.HasValue
            || PreparedStopSignalNodeId == Guid.Empty
            || PreparedStopOutgoingEdgeId == Guid.Empty
            || (!PrepareToStopAtNextSignal && PreparedStopSignalNodeId.HasValue)
            || (!ThroughTurnout && turnoutPath.Length != 0)
            || turnoutPath.Length > MaximumTurnoutPath)
        {
            reason = InvalidReason;
            return false;
        }
        // Rows are checked again here because a record built directly or by deserialization never
        // passed through TryEvidence.
        foreach (var row in Evidence)
        {
            if (row is null || !ValidEvidence(row))
            {
                reason = InvalidReason;
                return false;
            }
        }
        // Each turnout step needs an edge id, a turnout id that TurnoutIdentity parses, and a
        // required state that is non-blank and within the Text limits.
        foreach (var step in turnoutPath)
        {
            if (step is null
                || step.EdgeId == Guid.Empty
                || !TurnoutIdentity.TryParse(step.TurnoutId, out _)
                || string.IsNullOrWhiteSpace(step.RequiredState)
                || !Text(step.RequiredState))
            {
                reason = InvalidReason;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Unmatched observations are returned unchanged. For true, only bounds flagged ThroughTurnout
    /// are kept. For false, the kept bounds are those not through a turnout plus turnout bounds
    /// that prepare to stop, or the one built bound when ActionBounds is null. For example, the
    /// bounds (step 4, 40 mph, not turnout) and (step 2, 25 mph, turnout) give step 2 and 25 mph
    /// for true, and step 4 and 40 mph for false.
    /// </summary>
    internal NativeSimulationGoverningSignalSpeed? ForLifetime(bool turnout)
    {
        if (Matched != true)
            return this;
        // Each kept bound is rewritten with ThroughTurnout equal to the argument, and its prepare
        // flag is cleared on the turnout route. This way the totals below match what
        // ValidActionBounds works out again.
        var bounds = (ActionBounds ?? ImmutableArray.Create(new NativeSignalSpeedBound(
                MechanicalMaximumStep,
                PrepareToStopAtNextSignal,
                ThroughTurnout,
                AuthoredMaximumSpeedMph)))
            .Where(bound => turnout
                ? bound.ThroughTurnout
                : !ActionBounds.HasValue || !bound.ThroughTurnout || bound.PrepareToStopAtNextSignal)
            .Select(bound => bound with
            {
                ThroughTurnout = turnout,
                PrepareToStopAtNextSignal = !turnout && bound.PrepareToStopAtNextSignal
            })
            .ToImmutableArray();
        // Null means that no action applies to the requested route.
        if (bounds.IsEmpty)
            return null;
        // The speed minimum skips null speeds and is null only when every kept bound lacks a
        // speed. Prepared stop ids are kept only for false and the turnout path only for true,
        // matching the flags that TryValidate ties them to.
        return this with
        {
            MechanicalMaximumStep = bounds.Min(bound => bound.Step),
            AuthoredMaximumSpeedMph = bounds.Select(bound => bound.MaximumSpeedMph).Min(),
            PrepareToStopAtNextSignal = bounds.Any(bound => bound.PrepareToStopAtNextSignal),
            ThroughTurnout = turnout,
            PreparedStopSignalNodeId = turnout ? null : PreparedStopSignalNodeId,
            PreparedStopOutgoingEdgeId = turnout ? null : PreparedStopOutgoingEdgeId,
            TurnoutPath = turnout ? TurnoutPath : ImmutableArray<NativeSignalTurnoutTraversal>.Empty,
            ActionBounds = bounds
        };
    }

    /// <summary>
    /// Null bounds are valid. Otherwise the array must be non-default, within the cap and hold only
    /// valid bounds. Unmatched records need it empty, and matched ones need it non-empty, with its
    /// minimum step, minimum speed and both any-flags equal to the scalar fields.
    /// </summary>
    bool ValidActionBounds()
    {
        if (ActionBounds is not { } bounds)
            return true;
        if (bounds.IsDefault
            || bounds.Length > MaximumBounds
            || bounds.Any(bound => bound is null || !bound.IsValid))
            return false;
        if (Matched != true)
            return bounds.IsEmpty;
        return !bounds.IsEmpty
            && bounds.Min(bound => bound.Step) == MechanicalMaximumStep
            && bounds.Select(bound => bound.MaximumSpeedMph).Min() == AuthoredMaximumSpeedMph
            && bounds.Any(bound => bound.PrepareToStopAtNextSignal) == PrepareToStopAtNextSignal
            && bounds.Any(bound => bound.ThroughTurnout) == ThroughTurnout;
    }

    /// <summary>
    /// Copies an operating rule evidence row field by field into the persisted evidence type, then
    /// runs the same check on the copy.
    /// </summary>
    static bool TryEvidence(
        NativeOperatingRuleEvidence row,
        out NativeSimulationGoverningSignalEvidence copied)
    {
        copied = new NativeSimulationGoverningSignalEvidence(
            row.SourceId,
            row.SourceDigest,
            row.TargetId,
            row.RulebookId,
            row.RuleId,
            row.OverrideId,
            row.Specificity,
            row.Value,
            row.Reason,
            row.Origin,
            row.BaseSystemRuleId,
            row.PrimarySourceSectionId,
            row.SourceCitation,
            row.OverrideReason,
            row.IsOrphanedOverride);
        return ValidEvidence(copied);
    }

    /// <summary>
    /// Ids must be non-empty and the origin combination must be accepted by NativeRulebookCatalog.
    /// SourceId and SourceDigest must be non-blank and within Text limits, while Reason may be
    /// null.
    /// </summary>
    static bool ValidEvidence(NativeSimulationGoverningSignalEvidence row)
        => row.TargetId != Guid.Empty
            && NativeRulebookCatalog.ValidOrigin(
                row.Origin,
                row.RulebookId,
                row.BaseSystemRuleId,
                row.IsOrphanedOverride)
            && row.RuleId != Guid.Empty
            && row.OverrideId != Guid.Empty
            && Text(row.SourceId)
            && Text(row.SourceDigest)
            && Text(row.Reason)
            && !string.IsNullOrWhiteSpace(row.SourceId)
            && !string.IsNullOrWhiteSpace(row.SourceDigest);

    /// <summary>
    /// Null is valid, and so is an empty string, so callers that need content also test
    /// IsNullOrWhiteSpace.
    /// </summary>
    static bool Text(string? value)
        => value is null
            || (value.Length <= MaximumTextLength && !value.Any(char.IsControl));
}
