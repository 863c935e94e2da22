/*
 * Builds a validated, immutable scope of server facts and tests override rows against it with a
 * three-way result: match, no match, or unresolved when the scope lacks a fact the row needs. A
 * missing optional identifier is treated as unknown unless the scope marks it known, in which case
 * it counts as absent. Rows are also scored by how narrowly they target the scope and tested for
 * date effectiveness. Two fact records flatten their fields into a named record inside a rule
 * expression context, using zero for numbers that are unknown or out of range.
 */
using System.Collections.Frozen;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The server-owned facts relevant to rule containment. An empty set of
/// element classes means the query knows none; it is not a wildcard.
/// </summary>
internal sealed class NativeRuleScope
{
    internal NativeRuleScope(
        Guid organizationId,
        Guid layoutId,
        DateOnly operatingDate,
        Guid? divisionId = null,
        Guid? subdivisionId = null,
        Guid? districtId = null,
        Guid? cellId = null,
        Guid? elementInstanceId = null,
        IEnumerable<string>? elementClasses = null,
        bool divisionKnown = false,
        bool subdivisionKnown = false)
    {
        // Optional identifiers are only rejected when supplied as Guid.Empty; a null identifier
        // compares unequal to Guid.Empty and passes.
        if (organizationId == Guid.Empty
            || layoutId == Guid.Empty
            || new[] { divisionId, subdivisionId, districtId, cellId, elementInstanceId }
                .Any(id => id == Guid.Empty))
        {
            throw new InvalidDataException("dispatcher_rule_scope_invalid");
        }
        var classes = new HashSet<string>(StringComparer.Ordinal);
        // A null sequence means the classes are unknown, while an empty sequence means the scope
        // is known to have no classes.
        if (elementClasses is not null)
        {
            var count = 0;
            foreach (var value in elementClasses)
            {
                // Each class must be non-blank, at most 120 characters and free of control
                // characters, and there may be at most 64 of them; a repeated value makes Add
                // return false, so duplicates are rejected too.
                if (++count > 64
                    || string.IsNullOrWhiteSpace(value)
                    || value.Length > 120
                    || value.Any(char.IsControl)
                    || !classes.Add(value))
                    throw new InvalidDataException("dispatcher_rule_scope_invalid");
            }
        }
        OrganizationId = organizationId;
        LayoutId = layoutId;
        OperatingDate = operatingDate;
        DivisionId = divisionId;
        SubdivisionId = subdivisionId;
        DistrictId = districtId;
        CellId = cellId;
        // Passing divisionKnown as true with a null divisionId means the scope is known to have no
        // division, which turns a row's division requirement into a definite non-match instead of
        // an unresolved one.
        DivisionKnown = divisionKnown || divisionId is not null;
        SubdivisionKnown = subdivisionKnown || subdivisionId is not null;
        ElementInstanceId = elementInstanceId;
        ElementClasses = classes.ToFrozenSet(StringComparer.Ordinal);
        // This is true for an empty sequence as well, so a row that requires a class fails against
        // it rather than becoming unresolved.
        ElementClassesKnown = elementClasses is not null;
    }

    internal Guid OrganizationId { get; }
    internal Guid LayoutId { get; }
    internal Guid? DivisionId { get; }
    internal Guid? SubdivisionId { get; }
    internal bool DivisionKnown { get; }
    internal bool SubdivisionKnown { get; }
    internal Guid? DistrictId { get; }
    internal Guid? CellId { get; }
    internal Guid? ElementInstanceId { get; }
    internal FrozenSet<string> ElementClasses { get; }
    internal bool ElementClassesKnown { get; }
    internal DateOnly OperatingDate { get; }
}

internal static class NativeRuleScopeResolver
{
    /// <summary>
    /// Checks run in order and stop at the first definite mismatch, so a later NoMatch overrides an
    /// earlier unknown; for example, an unknown division followed by a differing cell gives
    /// NoMatch, not Unresolved.
    /// </summary>
    internal static NativeRuleScopeMatch Match(NativeRuleOverride row, NativeRuleScope scope)
    {
        var unknown = false;
        if (!MatchId(row.LayoutId, scope.LayoutId, false, ref unknown)
            || !MatchId(row.DivisionId, scope.DivisionId, scope.DivisionKnown, ref unknown)
            || !MatchId(row.SubdivisionId, scope.SubdivisionId, scope.SubdivisionKnown, ref unknown)
            || !MatchId(row.DistrictId, scope.DistrictId, false, ref unknown)
            || !MatchId(row.CellId, scope.CellId, false, ref unknown)
            || !MatchId(row.ElementInstanceId, scope.ElementInstanceId, false, ref unknown))
            return NativeRuleScopeMatch.NoMatch;
        // A null or empty row class places no constraint on the element class.
        if (!string.IsNullOrEmpty(row.ElementClass))
        {
            if (!scope.ElementClassesKnown)
                unknown = true;
            else if (!scope.ElementClasses.Contains(row.ElementClass))
                return NativeRuleScopeMatch.NoMatch;
        }
        return unknown ? NativeRuleScopeMatch.Unresolved : NativeRuleScopeMatch.Match;
    }

    /// <summary>
    /// Only the narrowest location level set on the row counts, so a row with a district, an
    /// element class and an end date scores 40 + 3 + 1 = 44, and any row with a cell scores at
    /// least 50. An element instance adds 7 and outranks an element class, which adds 3.
    /// </summary>
    internal static int Specificity(NativeRuleOverride row) =>
        (row.CellId is null
            ? row.DistrictId is null
                ? row.SubdivisionId is null
                    ? row.DivisionId is null ? row.LayoutId is null ? 0 : 10 : 20
                    : 30
                : 40
            : 50)
        + (row.ElementInstanceId is null ? string.IsNullOrEmpty(row.ElementClass) ? 0 : 3 : 7)
        + (row.EffectiveTo is null ? 0 : 1);

    /// <summary>
    /// By default the range includes its start and excludes its end, so to equal to date is not
    /// effective; inclusiveEnd makes that same date effective. A null bound is open.
    /// </summary>
    internal static bool Effective(
        DateOnly date,
        DateOnly? from,
        DateOnly? to,
        bool inclusiveEnd = false) =>
        (from is null || from <= date) && (to is null || (inclusiveEnd ? to >= date : to > date));

    /// <summary>
    /// A null expected value acts as a wildcard; a null actual value is a definite mismatch when
    /// known, and otherwise it is recorded as unknown while the remaining checks continue.
    /// </summary>
    private static bool MatchId(Guid? expected, Guid? actual, bool known, ref bool unknown)
    {
        if (expected is null)
            return true;
        if (actual is null)
        {
            if (known)
                return false;
            unknown = true;
            return true;
        }
        return expected == actual;
    }
}

/// <summary>
/// Runtime-only calibration observation. No safety field defaults true.
/// The success wire proves no command escaped the live stop but deliberately
/// does not expose a confirmation nonce or target block, so the caller must
/// consume an unrelated runtime-only success notification before admitting a
/// capture as fresh. The operating time is UTC and emergency stopping distance
/// is a modelled value, not a hardware measurement.
/// </summary>
internal sealed record NativeBrakingCaptureFacts(
    bool RuntimeObservedStop,
    bool OutOfBandCommandSeen,
    double RestDistanceMm,
    bool ModelledStoppingDistanceKnown,
    double ModelledStoppingDistanceMm,
    int SpeedStep)
{
    /// <summary>
    /// This init-only property is not written into the context built by ToContext.
    /// </summary>
    internal Guid? CurrentBlockId { get; init; }

    /// <summary>
    /// A modelled distance that is not known is written as 0, so only modelledStoppingDistanceKnown
    /// tells it apart from a real zero.
    /// </summary>
    internal NativeRuleExpressionContext ToContext(DateTimeOffset operatingTimeUtc) =>
        NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(
            [
                new KeyValuePair<string, NativeRuleExpressionValue>("capture",
                    NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["runtimeObservedStop"] =
                            NativeRuleExpressionValue.Boolean(RuntimeObservedStop),
                        ["outOfBandCommandSeen"] =
                            NativeRuleExpressionValue.Boolean(OutOfBandCommandSeen),
                        ["restDistanceMm"] = Millimetres(RestDistanceMm),
                        ["modelledStoppingDistanceKnown"] =
                            NativeRuleExpressionValue.Boolean(ModelledStoppingDistanceKnown),
                        ["modelledStoppingDistanceMm"] = Millimetres(
                            ModelledStoppingDistanceKnown
                                ? ModelledStoppingDistanceMm
                                : 0d),
                        ["speedStep"] = NativeRuleExpressionValue.Number(SpeedStep),
                    })),
            ]),
            operatingTimeUtc);

    /// <summary>
    /// NaN, infinities, negative values and values above 1,000,000,000 all become 0 before the
    /// decimal conversion; for example, -5.0 yields 0, while 12.5 yields 12.5.
    /// </summary>
    private static NativeRuleExpressionValue Millimetres(double value) =>
        NativeRuleExpressionValue.Number(
            double.IsFinite(value) && value is >= 0 and <= 1_000_000_000
                ? (decimal)value
                : 0);
}

/// <summary>
/// Fresh server fact for the runtime emergency-brake parameter profile.
/// All five matches must be independently true; the age must be known,
/// non-negative and (inclusively) within the policy boundary.
/// </summary>
internal sealed record NativeMeasuredBrakingFacts(
    bool SpeedStepMatches,
    bool DirectionMatches,
    bool FormationMatches,
    bool GradeMatches,
    bool SourceCalibrationMatches,
    bool AgeDaysKnown,
    double AgeDays)
{
    /// <summary>
    /// ageDays is written as 0 unless the age is known, finite and between 0 and 1,000,000, so
    /// rules have to read ageDaysKnown to tell a true age of zero from a missing or out-of-range
    /// one.
    /// </summary>
    internal NativeRuleExpressionContext ToContext(DateTimeOffset operatingTimeUtc) =>
        NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(
            [
                new KeyValuePair<string, NativeRuleExpressionValue>("braking",
                    NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["speedStepMatches"] =
                            NativeRuleExpressionValue.Boolean(SpeedStepMatches),
                        ["directionMatches"] =
                            NativeRuleExpressionValue.Boolean(DirectionMatches),
                        ["formationMatches"] =
                            NativeRuleExpressionValue.Boolean(FormationMatches),
                        ["gradeMatches"] =
                            NativeRuleExpressionValue.Boolean(GradeMatches),
                        ["sourceCalibrationMatches"] =
                            NativeRuleExpressionValue.Boolean(SourceCalibrationMatches),
                        ["ageDaysKnown"] =
                            NativeRuleExpressionValue.Boolean(AgeDaysKnown),
                        ["ageDays"] = NativeRuleExpressionValue.Number(
                            AgeDaysKnown && double.IsFinite(AgeDays) && AgeDays is >= 0 and <= 1_000_000
                                ? (decimal)AgeDays
                                : 0),
                    })),
            ]),
            operatingTimeUtc);
}
