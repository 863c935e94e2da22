/*
 * Reads an authored JSON spec for an accumulator threshold trigger and tests occurrences against
 * it. Read accepts only an object with exactly the five known properties, each of the expected
 * JSON type. The threshold may have at most four decimal places, and the address must be in the
 * canonical form for the stated scope. Every rejection surfaces as one InvalidDataException code.
 * TryParseCanonicalAddress dispatches on scope to a per-scope parser, then requires the formatted
 * key to reproduce the input exactly. Matches combines the address, scope and key comparison with
 * the direction-specific Crossed rule.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeAutomationAccumulatorThresholdTrigger
{
    /// <summary>
    /// The spec limit is measured in UTF-8 bytes, while the address limit is measured in UTF-16
    /// chars.
    /// </summary>
    internal const int MaximumSpecBytes = 16 * 1024, MaximumAddressChars = 512;
    internal const string DirectionAbove = "Above", DirectionBelow = "Below", ScopeEntity = "Entity", ScopeLayout = "Layout", ScopeCarrier = "Carrier", ScopeNetwork = "Network";
    internal string AccumulatorKey { get; }
    internal string Scope { get; }
    internal decimal Threshold { get; }
    internal string Direction { get; }
    internal bool FireOnceUntilReset { get; }
    internal NativeAccumulatorKey Address { get; }
    internal string AuthoredJson { get; }

    private NativeAutomationAccumulatorThresholdTrigger(string accumulatorKey, string scope, decimal threshold, string direction, bool fireOnceUntilReset, NativeAccumulatorKey address, string authoredJson)
    {
        AccumulatorKey = accumulatorKey; Scope = scope; Threshold = threshold; Direction = direction;
        FireOnceUntilReset = fireOnceUntilReset; Address = address; AuthoredJson = authoredJson;
    }

    internal static NativeAutomationAccumulatorThresholdTrigger Read(string specJson)
    {
        // The byte count is used rather than the string length, so non-ASCII text uses up the 16
        // KiB budget faster.
        if (string.IsNullOrWhiteSpace(specJson) || System.Text.Encoding.UTF8.GetByteCount(specJson) > MaximumSpecBytes) throw Invalid();
        try
        {
            // Malformed JSON makes Parse throw JsonException. The catch at the bottom converts it
            // into the same invalid-trigger error.
            using var document = JsonDocument.Parse(specJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Invalid();
            int count = 0;
            string? rawAddress = null, scope = null, direction = null;
            decimal? threshold = null;
            bool? fireOnce = null;
            // JsonDocument keeps repeated property names, so this ordinal set is what rejects a
            // spec that names the same property twice.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                count++;
                if (!seen.Add(property.Name)) throw Invalid();
                if (property.Name.Equals("accumulatorKey", StringComparison.Ordinal))
                {
                    if (property.Value.ValueKind != JsonValueKind.String) throw Invalid();
                    rawAddress = property.Value.GetString();
                }
                else if (property.Name.Equals("scope", StringComparison.Ordinal))
                {
                    if (property.Value.ValueKind != JsonValueKind.String) throw Invalid();
                    scope = property.Value.GetString();
                }
                else if (property.Name.Equals("threshold", StringComparison.Ordinal)) threshold = RequiredThreshold(property.Value);
                else if (property.Name.Equals("direction", StringComparison.Ordinal))
                {
                    if (property.Value.ValueKind != JsonValueKind.String) throw Invalid();
                    direction = property.Value.GetString();
                }
                else if (property.Name.Equals("fireOnceUntilReset", StringComparison.Ordinal)) fireOnce = property.Value.ValueKind == JsonValueKind.True ? true : property.Value.ValueKind == JsonValueKind.False ? false : throw Invalid();
                else throw Invalid();
            }
            // Duplicates and unknown names are already rejected, so a count of five means each
            // known property appeared exactly once. The null checks also reject a JSON null that
            // reached a string branch.
            if (count != 5 || rawAddress is null || scope is null || threshold is null || direction is null || fireOnce is null || !IsScope(scope) || !IsDirection(direction) || !TryParseCanonicalAddress(rawAddress, scope, out var key)) throw Invalid();
            // The original spec text is kept verbatim as AuthoredJson, not re-serialized.
            return new(rawAddress, scope, threshold.Value, direction, fireOnce.Value, key, specJson);
        }
        catch (JsonException) { throw Invalid(); }
    }

    internal static bool TryParseCanonicalAddress(string address, string scope, [NotNullWhen(true)] out NativeAccumulatorKey key)
    {
        key = null!;
        // Rejects null, empty, over-512-char and control-character addresses, and unknown scopes,
        // before any prefix parsing.
        if (address is null || address.Length is <= 0 or > MaximumAddressChars || address.Any(char.IsControl) || !IsScope(scope)) return false;
        var parsed = scope switch
        {
            ScopeEntity => TryEntity(address), ScopeLayout => TryGuidScoped(address, "accumulator.layout.", NativeAccumulatorKey.Layout),
            ScopeCarrier => TryGuidScoped(address, "accumulator.carrier.", NativeAccumulatorKey.Carrier), ScopeNetwork => TryNetwork(address), _ => null,
        };
        // Formatting the parsed key back with AddressOf must reproduce the input exactly. This
        // rejects spellings that parse but are not canonical, such as an uppercase Guid if the
        // formatter writes lowercase.
        if (parsed is null || parsed.Scope != scope || !string.Equals(NativeAccumulatorAddress.AddressOf(parsed), address, StringComparison.Ordinal)) return false;
        key = parsed;
        return true;
    }

    /// <summary>
    /// Expects "accumulator.entity.&lt;type&gt;.&lt;guid&gt;.&lt;componentKey&gt;". The loop scans
    /// every position where a 36-char Guid flanked by dots could start. For example, with type
    /// "door" the separator is 5, the Guid spans 5–40, the dot sits at 41 and the component key
    /// starts at 42. The loop bound keeps the component key non-empty.
    /// </summary>
    private static NativeAccumulatorKey? TryEntity(string address)
    {
        if (!address.StartsWith("accumulator.entity.", StringComparison.Ordinal)) return null;
        var rest = address["accumulator.entity.".Length..];
        for (var separator = 1; separator + 37 < rest.Length; separator++)
        {
            if (rest[separator - 1] != '.' || rest[separator + 36] != '.' || !Guid.TryParseExact(rest.AsSpan(separator, 36), "D", out var guid) || guid == Guid.Empty) continue;
            var type = rest[..(separator - 1)];
            var componentKey = rest[(separator + 37)..];
            if (!NativeAccumulatorKey.IsToken(type, 100) || !NativeAccumulatorKey.IsToken(componentKey, 200)) continue;
            // A factory rejection ends the search with null rather than trying a later separator.
            try { return NativeAccumulatorKey.Entity(componentKey, type, guid); } catch (ArgumentException) { return null; }
        }
        return null;
    }

    private static NativeAccumulatorKey? TryGuidScoped(string address, string prefix, Func<string, Guid, NativeAccumulatorKey> factory)
    {
        if (!address.StartsWith(prefix, StringComparison.Ordinal)) return null;
        var rest = address[prefix.Length..];
        // At least 38 chars guarantees a 36-char Guid, a dot and a key of one or more chars.
        if (rest.Length < 38 || rest[36] != '.' || !Guid.TryParseExact(rest.AsSpan(0, 36), "D", out var guid) || guid == Guid.Empty) return null;
        var key = rest[37..]; if (!NativeAccumulatorKey.IsToken(key, 200)) return null;
        try { return factory(key, guid); } catch (ArgumentException) { return null; }
    }

    private static NativeAccumulatorKey? TryNetwork(string address)
    {
        if (!address.StartsWith("accumulator.network.", StringComparison.Ordinal)) return null;
        var key = address["accumulator.network.".Length..]; if (!NativeAccumulatorKey.IsToken(key, 200)) return null;
        try { return NativeAccumulatorKey.Network(key); } catch (ArgumentException) { return null; }
    }

    private static decimal RequiredThreshold(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Number) throw Invalid();
        var raw = value.GetRawText(); var decimalPoint = raw.IndexOf('.');
        // The raw text is checked as well as the value. Exponent forms like "1e2" are rejected,
        // and "1.50000" is refused for having five fractional digits even though its value is 1.5.
        if (raw.AsSpan().IndexOfAny('e', 'E') >= 0 || decimalPoint >= 0 && raw.Length - decimalPoint - 1 > 4
            || !value.TryGetDecimal(out var result) || result != decimal.Round(result, 4, MidpointRounding.AwayFromZero)
            || result > NativeAutomationAdmissionLimits.MaximumValue || result < NativeAutomationAdmissionLimits.MinimumValue) throw Invalid();
        return result;
    }

    internal static bool IsScope(string value) => value is ScopeEntity or ScopeLayout or ScopeCarrier or ScopeNetwork;
    internal static bool IsDirection(string value) => value is DirectionAbove or DirectionBelow;
    private static System.IO.InvalidDataException Invalid() => new("automation_rule_trigger_invalid");
    internal bool Crossed(decimal before,decimal after)=>Crossed(before,after,Threshold,Direction);
    internal bool Matches(NativeAutomationAccumulatorThresholdOccurrence occurrence)
    {
        ArgumentNullException.ThrowIfNull(occurrence);
        // Both the authored address string and the parsed key must agree, along with the scope,
        // before the crossing is tested.
        return string.Equals(AccumulatorKey,occurrence.Address,StringComparison.Ordinal)&&string.Equals(Scope,occurrence.Scope,StringComparison.Ordinal)
            &&Address==occurrence.Key&&Crossed(occurrence.BeforeValue,occurrence.AfterValue);
    }
    internal static bool Crossed(decimal before,decimal after,decimal threshold,string direction)
    {
        // A crossing requires moving from at-or-on-one-side to strictly the other. With threshold
        // 100 and direction Above, 100→100.0001 crosses but 100.5→101 does not. Any unknown
        // direction yields false.
        if(direction.Equals(DirectionAbove,StringComparison.Ordinal))return before<=threshold&&after>threshold;
        return direction.Equals(DirectionBelow,StringComparison.Ordinal)&&before>=threshold&&after<threshold;
    }
}
