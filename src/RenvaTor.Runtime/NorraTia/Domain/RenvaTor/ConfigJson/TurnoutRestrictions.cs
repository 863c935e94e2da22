using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>What one main-track route through a picked <b>turnout</b> is cleared
/// for.</summary>
/// <remarks>
/// Each limit is a whole number from 1 through 200 mph, or absent. A turnout may
/// also declare a <b>trailing point only</b> rule. There is no default,
/// placeholder, or implied speed.
/// </remarks>
public static class TurnoutRestrictions
{
    /// <summary>The highest speed limit, in mph, any route may carry.</summary>
    public const int MaximumMph = 200;

    /// <summary>The main-track, through route.</summary>
    public const string NormalKey = "normalMph";

    /// <summary>The main track to a diverging track.</summary>
    public const string DivergingKey = "divergingMph";

    /// <summary>A three-way switch's left leg.</summary>
    public const string LeftKey = "leftMph";

    /// <summary>A three-way switch's right leg.</summary>
    public const string RightKey = "rightMph";

    /// <summary>When a straight-through move over this continuous-rail turnout is
    /// only ever intended when the train is backing into the trailing point.</summary>
    public const string TrailingPointOnlyKey = "trailingPointOnly";

    /// <summary>
    /// The root key and carrier key are matched without regard to case, both when read and when
    /// rewritten.
    /// </summary>
    private const string BehaviorKey = "turnoutBehavior";
    private const string CarrierKey = "restrictions";
    private const string ThreeWayCode = "turnout-three-way";

    /// <summary>The restrictions a turnout carries; every limit is optional.</summary>
    public sealed record Values(
        int? NormalMph,
        int? DivergingMph,
        int? LeftMph,
        int? RightMph,
        bool TrailingPointOnly)
    {
        /// <summary>An unset restriction: nothing declared.</summary>
        public static Values None { get; } = new(
            NormalMph: null,
            DivergingMph: null,
            LeftMph: null,
            RightMph: null,
            TrailingPointOnly: false);

        /// <summary>Holds no restriction and no trailing-point rule.</summary>
        public bool IsEmpty => NormalMph is null && DivergingMph is null
                               && LeftMph is null && RightMph is null
                               && !TrailingPointOnly;
    }

    /// <summary>Rejects any limit outside 1 through 200 mph.</summary>
    /// <remarks>
    /// A three-way switch uses the left and right limits and has no diverging one,
    /// so a diverging limit there is refused. Every other turnout restricts ONE
    /// diverging leg; a left or right limit there is refused.
    /// </remarks>
    public static void Validate(Values value, string elementTypeCode)
    {
        ArgumentNullException.ThrowIfNull(value);

        foreach (var (limit, route) in new[]
                 {
                     (value.NormalMph, "normal"), (value.DivergingMph, "diverging"),
                     (value.LeftMph, "left"), (value.RightMph, "right"),
                 })
        {
            // Only a declared limit is range-checked; null means the route is unrestricted and
            // passes.
            if (limit is int v && (v < 1 || v > MaximumMph))
                throw new ArgumentException(
                    $"The {route} route speed limit must be a whole number from 1 through {MaximumMph} mph.",
                    nameof(value));
        }

        // The type code is compared case-insensitively, so "Turnout-Three-Way" counts as three-way
        // too.
        var threeWay = string.Equals(elementTypeCode, ThreeWayCode, StringComparison.OrdinalIgnoreCase);
        if (threeWay && value.DivergingMph is not null)
            throw new ArgumentException(
                "A three-way switch has a left and a right leg; set a limit for each leg instead of one diverging limit.",
                nameof(value));
        if (!threeWay && (value.LeftMph is not null || value.RightMph is not null))
            throw new ArgumentException(
                "Left and right leg limits apply only to a three-way switch; use the diverging limit.",
                nameof(value));
    }

    /// <summary>The restrictions a configuration declares; none where it says none.</summary>
    /// <exception cref="InvalidDataException">A carrier with a limit outside 1
    /// through 200 mph or a non-whole value. There is no default or clamp — the
    /// caller must show, repair, or explicitly replace it.</exception>
    public static Values Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return Values.None;
        try
        {
            using var document = JsonDocument.Parse(configJson);
            var root = document.RootElement;
            // An array or scalar root is refused, not read as empty, so Write never replaces it
            // with a fresh object.
            if (root.ValueKind != JsonValueKind.Object) throw Invalid();

            var behavior = Single(root, BehaviorKey);
            // No behavior object at all means nothing is declared, which is not an error.
            if (behavior is not { }) return Values.None;
            if (behavior.Value.ValueKind != JsonValueKind.Object) throw Invalid();

            var carrier = Single(behavior.Value, CarrierKey);
            // An explicit JSON null carrier reads the same as an absent one.
            if (carrier is not { } || carrier.Value.ValueKind == JsonValueKind.Null) return Values.None;
            var value = carrier.Value;
            if (value.ValueKind != JsonValueKind.Object) throw Invalid();

            var normal = Limit(value, NormalKey);
            var diverging = Limit(value, DivergingKey);
            var left = Limit(value, LeftKey);
            var right = Limit(value, RightKey);
            var trailing = Single(value, TrailingPointOnlyKey);
            bool trailingPointOnly;
            // A null flag reads as false, while a string such as "true" is refused rather than
            // coerced.
            if (trailing is { }) trailingPointOnly = trailing.Value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False or JsonValueKind.Null => false,
                _ => throw Invalid(),
            };
            else trailingPointOnly = false;

            return new Values(normal, diverging, left, right, trailingPointOnly);
        }
        catch (JsonException ex) { throw Invalid(ex); }
    }

    /// <summary>The given configuration updated with the given restrictions.</summary>
    /// <remarks>Every other configuration value, and any other behavior beside the
    /// carrier, is left untouched.</remarks>
    public static string? Write(string? configJson, Values value, string elementTypeCode)
    {
        Validate(value, elementTypeCode);
        // Read throws on bad or case-ambiguous input; without it, the rewrite below could pick one
        // of two duplicate keys and silently drop the other.
        Read(configJson);  // a malformed configuration is refused before it is rewritten

        var root = string.IsNullOrWhiteSpace(configJson)
            ? new JsonObject()
            : JsonNode.Parse(configJson)!.AsObject();
        var behaviorKey = root.Select(p => p.Key).SingleOrDefault(k =>
            k.Equals(BehaviorKey, StringComparison.OrdinalIgnoreCase));
        // The behavior is cloned and re-added under the canonical key, so a key spelled
        // "TurnoutBehavior" is normalized to "turnoutBehavior" while its other members survive.
        var behavior = behaviorKey is null ? new JsonObject() : root[behaviorKey]!.DeepClone().AsObject();
        if (behaviorKey is not null) root.Remove(behaviorKey);
        // ToArray snapshots the matching keys first, because removing from the object while
        // enumerating it would throw.
        foreach (var existing in behavior.Select(p => p.Key).Where(k =>
                     k.Equals(CarrierKey, StringComparison.OrdinalIgnoreCase)).ToArray())
            behavior.Remove(existing);

        // Empty restrictions leave no carrier at all, rather than an empty object.
        if (!value.IsEmpty)
        {
            var carrier = new JsonObject();
            if (value.NormalMph is int normal) carrier[NormalKey] = normal;
            if (value.DivergingMph is int diverging) carrier[DivergingKey] = diverging;
            if (value.LeftMph is int left) carrier[LeftKey] = left;
            if (value.RightMph is int right) carrier[RightKey] = right;
            if (value.TrailingPointOnly) carrier[TrailingPointOnlyKey] = true;
            behavior[CarrierKey] = carrier;
        }
        // An existing behavior object is kept even once it is empty, but a new one is created only
        // when it holds something.
        if (behavior.Count > 0 || behaviorKey is not null) root[BehaviorKey] = behavior;

        // A configuration left with no keys becomes null, mirroring Read's treatment of blank
        // input as none.
        return root.Count == 0 ? null : root.ToJsonString();
    }

    /// <summary>The wire object form of the restrictions.</summary>
    /// <remarks>Absent where nothing is declared.</remarks>
    public static JsonObject? ToWire(Values value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Matches Write, which stores no carrier for an empty value.
        if (value.IsEmpty) return null;
        var carrier = new JsonObject();
        if (value.NormalMph is int normal) carrier[NormalKey] = normal;
        if (value.DivergingMph is int diverging) carrier[DivergingKey] = diverging;
        if (value.LeftMph is int left) carrier[LeftKey] = left;
        if (value.RightMph is int right) carrier[RightKey] = right;
        if (value.TrailingPointOnly) carrier[TrailingPointOnlyKey] = true;
        return carrier;
    }

    /// <summary>Null where the key is absent or null; an int outside the range is refused.</summary>
    private static int? Limit(JsonElement carrier, string name)
    {
        var element = Single(carrier, name);
        if (element is not { } present || present.ValueKind == JsonValueKind.Null) return null;
        // TryGetInt32 fails for 2.5, so a non-whole number is refused; 1e2 may still read as 100.
        if (present.ValueKind != JsonValueKind.Number || !present.TryGetInt32(out var value)
            || value < 1 || value > MaximumMph)
            throw Invalid();
        return value;
    }

    /// <summary>Two keys differing only by case make the configuration ambiguous and are refused.</summary>
    private static JsonElement? Single(JsonElement element, string name)
    {
        var matches = element.EnumerateObject().Where(p =>
            p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length > 1) throw Invalid();
        // The list pattern yields the value for exactly one match; zero matches yields null.
        return matches is [{ } property] ? property.Value : null;
    }

    private static InvalidDataException Invalid(Exception? inner = null) => new(
        "The switch's restrictions are invalid or ambiguous. Repair its configuration.", inner);
}
