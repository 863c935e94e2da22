using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// The read and write of a turnout element's authored restrictions
/// (<c>configJson</c> under <c>turnoutBehavior.restrictions</c>).
///
/// <para>
/// These are the engine run's <i>maximum permitted</i> route speeds for a
/// turnout — the ceiling the applicator emits for the route it lines, matching
/// the mobile authoring editor (Mobile spec §7.3 / feature 27 Route speed
/// limits) so both authoring surfaces share one storage shape. They are distinct
/// from the applicator's physical movement knobs (<c>turnoutSpeedMph</c>,
/// <c>turnoutAccelMphPerSec</c>, <c>turnoutDecelMphPerSec</c>), which own the
/// train's movement speed and are read from a separate object.
/// </para>
///
/// <para>
/// The object is <b>closed</b>: a present but malformed restrictions carrier — a
/// non-object, a non-whole or out-of-range speed, a duplicate/ambiguous property,
/// or the left/right legs on a non-three-way switch — is rejected, matching the
/// mobile editor's closed validation. The onboard engine holds this to the same
/// standard at structural intake, so a value the editor can produce is exactly a
/// value the engine accepts. (A diverging limit on a three-way switch is rejected
/// here too, though a manual three-way's behavior object carries no element code
/// the engine could see; the mobile editor holds the same rule.)
/// </para>
/// </summary>
public static class TurnoutRestrictions
{
    /// <summary>The shared turnout upper bound, in whole miles per hour.</summary>
    public const int MaximumMph = 200;

    public const string NormalKey = "normalMph";
    public const string DivergingKey = "divergingMph";
    public const string LeftKey = "leftMph";
    public const string RightKey = "rightMph";
    public const string TrailingPointOnlyKey = "trailingPointOnly";

    // The applicator's per-RR movement object and the restrictions carrier.
    private const string BehaviorKey = "turnoutBehavior";
    private const string CarrierKey = "restrictions";

    // A three-way switch is sibling-paired code into one turnout (its own value
    // -> destination map); it carries a left and a right leg, not the single
    // diverging limit. (Single-track RR has no turnout, so no element carries it.)
    private const string ThreeWayCode = "turnout-three-way";

    /// <summary>
    /// Applies the per-element rules the JSON property map cannot express.
    /// </summary>
    public static void Validate(Values? value, string? elementTypeCode)
    {
        ArgumentNullException.ThrowIfNull(value);
        // A null limit passes, because a null never matches the range pattern; only set limits are
        // range-checked.
        foreach ((int? limit, string name) in new (int? Value, string Name)[]
        {
            (value.NormalMph, "normal"), (value.DivergingMph, "diverging"), (value.LeftMph, "left"), (value.RightMph, "right"),
        })
        {
            if (limit is < 1 or > MaximumMph)
            {
                throw new ArgumentException(
                    $"The {name} route speed limit must be a whole number from 1 through {MaximumMph} mph.",
                    nameof(value));
            }
        }
        // A null element code counts as not three-way, so left or right limits are then rejected.
        bool threeWay = string.Equals(elementTypeCode, ThreeWayCode, StringComparison.OrdinalIgnoreCase);
        if (threeWay && value.DivergingMph is not null)
        {
            throw new ArgumentException(
                "A three-way switch has a left and a right leg; set a limit for each leg instead of one diverging limit.",
                nameof(value));
        }
        if (!threeWay && (value.LeftMph is not null || value.RightMph is not null))
        {
            throw new ArgumentException(
                "Left and right leg limits apply only to a three-way switch; use the diverging limit.",
                nameof(value));
        }
    }

    /// <summary>
    /// Reads the turnout restrictions an element's <c>configJson</c> carries. An
    /// absent, blank, or unrelated <c>configJson</c> yields an empty
    /// <see cref="Values"/>; a present restrictions carrier that is malformed
    /// raises <see cref="InvalidDataException"/>.
    /// </summary>
    public static Values Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return Values.None;
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(configJson);
            JsonElement root = document.RootElement;
            // A non-object root such as an array is rejected even though it cannot hold the
            // behavior object.
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }
            // Single matches case-insensitively, so "turnoutBehavior" and "TurnoutBehavior" side
            // by side count as a duplicate and throw.
            JsonElement? carriers = Single(root, BehaviorKey);
            if (carriers is not { } behaviorCarrier)
            {
                return Values.None;
            }
            // A JSON null here is a present value and is rejected, unlike a null restrictions
            // carrier, which reads as empty.
            if (behaviorCarrier.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }
            JsonElement? restrictions = Single(behaviorCarrier, CarrierKey);
            if (restrictions is not { ValueKind: not JsonValueKind.Null } carrier)
            {
                return Values.None;
            }
            if (carrier.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }
            // Read checks only the range of each limit; the three-way leg rules need the element
            // code and are enforced by Validate.
            int? normal = Limit(carrier, NormalKey);
            int? diverging = Limit(carrier, DivergingKey);
            int? left = Limit(carrier, LeftKey);
            int? right = Limit(carrier, RightKey);
            // Only true, false or null are accepted; a string such as "true" or a number throws.
            bool trailingOnly = Single(carrier, TrailingPointOnlyKey) is { } point
                ? point.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False or JsonValueKind.Null => false,
                    _ => throw Invalid(),
                }
                : false;
            return new Values(normal, diverging, left, right, trailingOnly);
        }
        catch (JsonException exception)
        {
            // Parse errors become InvalidDataException, so callers handle one exception type for
            // any malformed configuration.
            throw Invalid(exception);
        }
    }

    /// <summary>
    /// Writes the turnout restrictions into an element's <c>configJson</c>,
    /// preserving every unrelated property and the sibling capability carrier. An
    /// empty <see cref="Values"/> removes the restrictions carrier; a resulting
    /// empty object is omitted entirely so an element with no other configuration
    /// remains compatible with the previous empty/null shape. A reserved carrier
    /// that is not an object is rejected rather than replaced.
    /// </summary>
    public static string? Write(string? configJson, Values? value, string? elementTypeCode)
    {
        // Runs before any parsing, so a null or out-of-rule value throws ArgumentException even
        // when configJson is also malformed.
        Validate(value, elementTypeCode);
        // After this succeeds, the root is an object and the behavior key occurs at most once as
        // an object, so AsObject, SingleOrDefault and the cast below cannot throw.
        Read(configJson); // reject a malformed existing carrier before editing it
        JsonObject root = string.IsNullOrWhiteSpace(configJson)
            ? []
            : (JsonNode.Parse(configJson)!.AsObject());
        string? behaviorKey = root.Select(p => p.Key)
            .SingleOrDefault(k => k.Equals(BehaviorKey, StringComparison.OrdinalIgnoreCase));
        // The clone has no parent, so it can be re-added under the canonical key; the property is
        // renamed to "turnoutBehavior" and moves to the end of the root.
        JsonObject behavior = behaviorKey is null ? [] : (JsonObject)root[behaviorKey]!.DeepClone();
        if (behaviorKey is not null)
        {
            root.Remove(behaviorKey);
        }
        // Every casing of the carrier key is removed; ToArray takes the keys first so removal does
        // not disturb the enumeration.
        foreach (string previousKey in behavior.Select(p => p.Key)
            .Where(k => k.Equals(CarrierKey, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            behavior.Remove(previousKey);
        }
        // An empty value only removes the carrier and writes none.
        if (!value.IsEmpty)
        {
            // Keys are written in a fixed order, and a false trailing flag is omitted rather than
            // stored.
            JsonObject restrictions = [];
            if (value.NormalMph is { } normal)
            {
                restrictions[NormalKey] = normal;
            }
            if (value.DivergingMph is { } diverging)
            {
                restrictions[DivergingKey] = diverging;
            }
            if (value.LeftMph is { } left)
            {
                restrictions[LeftKey] = left;
            }
            if (value.RightMph is { } right)
            {
                restrictions[RightKey] = right;
            }
            if (value.TrailingPointOnly)
            {
                restrictions[TrailingPointOnlyKey] = true;
            }
            behavior[CarrierKey] = restrictions;
        }
        // An existing behavior object is kept even when it ends up empty, e.g. clearing
        // {"turnoutBehavior":{"restrictions":{"normalMph":30}}} gives {"turnoutBehavior":{}}.
        if (behavior.Count > 0 || behaviorKey is not null)
        {
            root[BehaviorKey] = behavior;
        }
        // Null only when nothing remains, e.g. Write(null, Values.None, code) returns null.
        return root.Count == 0 ? null : root.ToJsonString();
    }

    /// <summary>
    /// The turnout-restrictions node the sim's wire carries (the
    /// <c>turnoutRestrictions</c> property), or <c>null</c> when there are no
    /// limits to send — an absent node is "unset" to the sim, so the applicator
    /// then applies no ceiling for that element. One owner for the wire's field
    /// names, so a new restriction key edits this module rather than every client.
    /// </summary>
    public static JsonObject? ToWire(Values? value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // No validation here; key order and names match Write so the wire node and stored carrier
        // share one shape.
        if (value.IsEmpty)
        {
            return null;
        }
        JsonObject node = [];
        if (value.NormalMph is { } normal)
        {
            node[NormalKey] = normal;
        }
        if (value.DivergingMph is { } diverging)
        {
            node[DivergingKey] = diverging;
        }
        if (value.LeftMph is { } left)
        {
            node[LeftKey] = left;
        }
        if (value.RightMph is { } right)
        {
            node[RightKey] = right;
        }
        if (value.TrailingPointOnly)
        {
            node[TrailingPointOnlyKey] = true;
        }
        return node;
    }

    /// <summary>Reads one limit, accepting only a whole value in 1 through <see cref="MaximumMph"/>.</summary>
    private static int? Limit(JsonElement carrier, string name)
    {
        if (Single(carrier, name) is not { ValueKind: not JsonValueKind.Null } value)
        {
            return null;
        }
        // Rejects a string, a fractional value such as 45.5, a number outside Int32, 0, and
        // anything above 200.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int mph) || mph is < 1 or > MaximumMph)
        {
            throw Invalid();
        }
        return mph;
    }

    /// <summary>The single occurrence of a closed-object key; duplicates are ambiguous and rejected.</summary>
    private static JsonElement? Single(JsonElement element, string name)
    {
        // The comparison ignores case, so "NormalMph" next to "normalMph" is treated as the same
        // key and rejected.
        JsonProperty[] matches = element.EnumerateObject().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length > 1)
        {
            throw Invalid();
        }
        return matches.Length == 1 ? matches[0].Value : null;
    }

    /// <summary>The shared malformed-limits rejection.</summary>
    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The switch's restrictions are invalid or ambiguous. Repair its configuration.", inner);

    /// <summary>
    /// The turnout restrictions one element's configuration carries, each limit
    /// nullable: <c>null</c> leaves that route unrestricted, a value is the
    /// ceiling in miles per hour the applicator emits for that route. The
    /// trailing-point-only flag is not speed-bearing and is editor metadata only;
    /// the sim does not yet act on it.
    /// </summary>
    /// <param name="NormalMph">The ceiling for the normal (through) route, in mph.</param>
    /// <param name="DivergingMph">The ceiling for the diverging route, in mph.</param>
    /// <param name="LeftMph">The ceiling for the left leg of a three-way switch, in mph.</param>
    /// <param name="RightMph">The ceiling for the right leg of a three-way switch, in mph.</param>
    /// <param name="TrailingPointOnly">Whether the turnout allows trailing moves only.</param>
    public sealed record Values(int? NormalMph, int? DivergingMph, int? LeftMph, int? RightMph, bool TrailingPointOnly)
    {
        /// <summary>The absent value — every limit unset, matching the sim's "absent = unset" contract.</summary>
        public static Values None { get; } = new(null, null, null, null, false);

        /// <summary>Whether no restriction of any kind is set; such a value is omitted from <c>configJson</c>.</summary>
        public bool IsEmpty =>
            NormalMph is null && DivergingMph is null && LeftMph is null && RightMph is null && !TrailingPointOnly;
    }
}
