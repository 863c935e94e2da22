/*
 * Represents one observed move of an accumulator value, before and after, that a threshold trigger
 * can test. The constructor checks every field before storing it. It reuses the trigger's
 * canonical-address parser so that the address string, the scope and the parsed key agree. It
 * applies the same four-decimal and range limits as trigger thresholds. Once built, the values are
 * fixed, and the object exposes derived identity strings and a twelve-field expression record for
 * rule evaluation.
 */
using System.Globalization;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeAutomationAccumulatorThresholdOccurrence
{
    private readonly string _address;
    private readonly NativeAccumulatorKey _key;
    private readonly string _scope;
    private readonly decimal _beforeValue;
    private readonly decimal _afterValue;
    private readonly long _revision;
    private readonly long _resetGeneration;
    private readonly DateTimeOffset _simulatedUtc;
    private readonly Guid _ownerEpoch;
    private readonly Guid _organizationId;
    private readonly Guid _layoutId;

    internal NativeAutomationAccumulatorThresholdOccurrence(
        string address, NativeAccumulatorKey key, string scope, decimal beforeValue, decimal afterValue, long revision,
        long resetGeneration, DateTimeOffset simulatedUtc, Guid ownerEpoch, Guid organizationId, Guid layoutId)
    {
        // The address must parse canonically under the given scope into a key equal to the
        // supplied one. Because the parser also returns false for an unknown scope, a bad scope is
        // reported here as an address error before the scope check below runs.
        if (!NativeAutomationAccumulatorThresholdTrigger.TryParseCanonicalAddress(address, scope, out var expected) || expected != key) throw new ArgumentException("automation_threshold_occurrence_address_invalid", nameof(address));
        if (!NativeAutomationAccumulatorThresholdTrigger.IsScope(scope)) throw new ArgumentException("automation_threshold_occurrence_scope_invalid", nameof(scope));
        // Rounding to four places leaves an allowed value unchanged, so 1.2300 passes while
        // 1.23456 (which rounds to 1.2346) is rejected. Both range bounds are inclusive.
        if (beforeValue != decimal.Round(beforeValue, 4, MidpointRounding.AwayFromZero) || beforeValue > NativeAutomationAdmissionLimits.MaximumValue || beforeValue < NativeAutomationAdmissionLimits.MinimumValue) throw new ArgumentException("automation_threshold_occurrence_value_invalid", nameof(beforeValue));
        if (afterValue != decimal.Round(afterValue, 4, MidpointRounding.AwayFromZero) || afterValue > NativeAutomationAdmissionLimits.MaximumValue || afterValue < NativeAutomationAdmissionLimits.MinimumValue) throw new ArgumentException("automation_threshold_occurrence_value_invalid", nameof(afterValue));
        // The revision must be strictly positive because it doubles as Sequence and as the suffix
        // of Identity. The reset generation may be zero.
        if (revision <= 0) throw new ArgumentException("automation_threshold_occurrence_revision_invalid", nameof(revision));
        if (resetGeneration < 0) throw new ArgumentException("automation_threshold_occurrence_generation_invalid", nameof(resetGeneration));
        // The time must carry a zero offset and must not be DateTimeOffset.MinValue, which IsUtc
        // treats as unset.
        if (!IsUtc(simulatedUtc)) throw new ArgumentException("automation_threshold_occurrence_time_invalid", nameof(simulatedUtc));
        // An empty epoch, organization or layout Guid is rejected by this check and the two that
        // follow.
        if (ownerEpoch == Guid.Empty) throw new ArgumentException("automation_threshold_occurrence_epoch_invalid", nameof(ownerEpoch));
        if (organizationId == Guid.Empty) throw new ArgumentException("automation_threshold_occurrence_organization_invalid", nameof(organizationId));
        if (layoutId == Guid.Empty) throw new ArgumentException("automation_threshold_occurrence_layout_invalid", nameof(layoutId));
        _address = address; _key = key; _scope = scope; _beforeValue = beforeValue; _afterValue = afterValue; _revision = revision; _resetGeneration = resetGeneration;
        _simulatedUtc = simulatedUtc; _ownerEpoch = ownerEpoch; _organizationId = organizationId; _layoutId = layoutId;
    }

    internal string Address => _address;
    internal NativeAccumulatorKey Key => _key;
    internal string Scope => _scope;
    internal decimal BeforeValue => _beforeValue;
    internal decimal AfterValue => _afterValue;
    internal long Revision => _revision;
    internal long ResetGeneration => _resetGeneration;
    internal DateTimeOffset SimulatedUtc => _simulatedUtc;
    internal Guid OwnerEpoch => _ownerEpoch;
    internal Guid OrganizationId => _organizationId;
    internal Guid LayoutId => _layoutId;
    /// <summary>
    /// For example, the address "accumulator.network.k" with revision 7 gives the StreamId
    /// "accumulator-threshold:accumulator.network.k" and the Identity
    /// "accumulator-threshold:accumulator.network.k:7".
    /// </summary>
    internal string StreamId => "accumulator-threshold:" + Address;
    internal long Sequence => Revision;
    /// <summary>
    /// Invariant culture keeps the revision digits free of locale-specific grouping or digit forms,
    /// so identities compare stably.
    /// </summary>
    internal string Identity => StreamId + ":" + Revision.ToString(CultureInfo.InvariantCulture);
    internal string Detail => Revision.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A new record is built on every access, with keys in a fixed order. The time uses the
    /// round-trip "O" format and the Guids use the hyphenated "D" format, so the text form is
    /// deterministic.
    /// </summary>
    internal NativeRuleExpressionValue ExpressionValue => NativeRuleExpressionValue.Record(new EquatableArray<KeyValuePair<string, NativeRuleExpressionValue>>(new[] {
        new KeyValuePair<string, NativeRuleExpressionValue>("kind", NativeRuleExpressionValue.String("AccumulatorThreshold")),
        new KeyValuePair<string, NativeRuleExpressionValue>("id", NativeRuleExpressionValue.String(Identity)),
        new KeyValuePair<string, NativeRuleExpressionValue>("accumulatorKey", NativeRuleExpressionValue.String(Address)),
        new KeyValuePair<string, NativeRuleExpressionValue>("scope", NativeRuleExpressionValue.String(Scope)),
        new KeyValuePair<string, NativeRuleExpressionValue>("before", NativeRuleExpressionValue.Number(BeforeValue)),
        new KeyValuePair<string, NativeRuleExpressionValue>("after", NativeRuleExpressionValue.Number(AfterValue)),
        new KeyValuePair<string, NativeRuleExpressionValue>("revision", NativeRuleExpressionValue.Number(Revision)),
        new KeyValuePair<string, NativeRuleExpressionValue>("resetGeneration", NativeRuleExpressionValue.Number(ResetGeneration)),
        new KeyValuePair<string, NativeRuleExpressionValue>("simulatedAt", NativeRuleExpressionValue.String(SimulatedUtc.ToString("O", CultureInfo.InvariantCulture))),
        new KeyValuePair<string, NativeRuleExpressionValue>("ownerEpoch", NativeRuleExpressionValue.String(OwnerEpoch.ToString("D"))),
        new KeyValuePair<string, NativeRuleExpressionValue>("organizationId", NativeRuleExpressionValue.String(OrganizationId.ToString("D"))),
        new KeyValuePair<string, NativeRuleExpressionValue>("layoutId", NativeRuleExpressionValue.String(LayoutId.ToString("D")))}));

    /// <summary>
    /// Requires an exact zero offset. A local time that merely equals a UTC instant is still
    /// rejected.
    /// </summary>
    private static bool IsUtc(DateTimeOffset value) => value.Offset == TimeSpan.Zero && value != DateTimeOffset.MinValue;
}
