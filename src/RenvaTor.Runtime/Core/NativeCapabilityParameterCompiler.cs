/*
 * Parses a JSON object of restricted-speed rule parameters into an immutable record, and lists
 * which policy pieces a record still lacks. Read checks each known property strictly and turns
 * every unknown, duplicate, mistyped or out-of-range value into the same InvalidDataException. It
 * folds all authored speed limits into one minimum in mph, then derives visibility,
 * prepare-to-stop, movement purpose and passage permission from flags and descriptor strings.
 * PolicyGaps checks fields that Read derives, such as PassagePermission and PrepareToStop, so it
 * gives meaningful results on records that have passed through Read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class NativeRestrictedSpeedParameterCompiler
{
    /// <summary>
    /// Adds one gap code for each missing policy piece, in a fixed order; an empty array means no
    /// gaps were found.
    /// </summary>
    internal static ImmutableArray<string> PolicyGaps(NativeRestrictedSpeedParameters policy)
    {
        var gaps = ImmutableArray.CreateBuilder<string>();
        if (policy.ReleaseAt is null) gaps.Add("restricted_speed_release_policy_required");
        // The visual policy counts as present if any of the three is set; Read sets PrepareToStop
        // whenever a "principle" descriptor exists or a visibility fraction was derived.
        if (policy.VisibleDistanceFraction is null && !policy.PrepareToStop && policy.ExpectedNextSignal is null)
        {
            gaps.Add("restricted_speed_visual_policy_required");
        }
        if (policy.MovementPurpose is not null && policy.AllowedMovementPurposes.IsDefaultOrEmpty)
        {
            gaps.Add("restricted_speed_movement_purpose_policy_required");
        }
        // Only an explicit true triggers this check, because a null Subsidiary does not equal
        // true.
        if (policy.Subsidiary == true && policy.PassagePermission is null)
        {
            gaps.Add("restricted_speed_passage_policy_required");
        }
        return gaps.ToImmutable();
    }

    /// <summary>
    /// Every rejection, including malformed JSON, surfaces as the single exception from Invalid, so
    /// callers cannot tell which property failed.
    /// </summary>
    internal static NativeRestrictedSpeedParameters Read(string json)
    {
        // Whitespace-only input and input longer than 65536 characters are rejected before any
        // parsing.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 65536) throw Invalid();
        try
        {
            // A MaxDepth of 8 bounds nesting; deeper input makes Parse throw a JsonException,
            // which the catch below converts.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Invalid();
            // JsonDocument accepts repeated property names, so this ordinal set rejects the second
            // occurrence of a name.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var bounds = ImmutableDictionary.CreateBuilder<string, decimal>(StringComparer.Ordinal);
            var descriptors = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
            var policy = new NativeRestrictedSpeedParameters();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!seen.Add(property.Name)) throw Invalid();
                var value = property.Value;
                switch (property.Name)
                {
                    // Each speed key except maxSpeedMph is divided by 1.609344, and the smallest
                    // result wins. For example, maxSpeedMph 15 together with restrictedSpeedKmh 20
                    // gives 20 / 1.609344 ≈ 12.43, so MaximumSpeedMph becomes about 12.43. Zero is
                    // allowed.
                    case "maxSpeedMph" or "maxSpeedKmh" or "maxSpeedKph" or "restrictedSpeedKmh"
                        or "rangierSpeedKmh" or "vorsichtSpeedKmh":
                        var authored = Number(value);
                        if (authored < 0) throw Invalid();
                        // Keeps the authored value under its original key and unit, unconverted.
                        bounds.Add(property.Name, authored);
                        policy = policy with
                        {
                            MaximumSpeedMph = Minimum(policy.MaximumSpeedMph,
                                property.Name == "maxSpeedMph" ? authored : authored / 1.609344m)
                        };
                        break;
                    case "step":
                        // A step must be a whole number that fits an int: 0 or 2 to 128. A value
                        // of 1 or a fraction such as 2.5 is rejected.
                        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var step)
                            || step is < 0 or > 128 or 1) throw Invalid();
                        policy = policy with { MaximumStep = step };
                        break;
                    case "stopFirst":
                        policy = policy with { StopFirst = Boolean(value) };
                        break;
                    case "thenRestrictedSpeed":
                        policy = policy with { ThenRestrictedSpeed = Boolean(value) };
                        break;
                    case "permissive":
                        policy = policy with { Permissive = Boolean(value) };
                        break;
                    case "halfRangeOfVision":
                        policy = policy with { HalfRangeOfVision = Boolean(value) };
                        break;
                    case "fahrenAufSicht":
                        policy = policy with { FahrenAufSicht = Boolean(value) };
                        break;
                    case "shuntOnly":
                        policy = policy with { ShuntOnly = Boolean(value) };
                        break;
                    case "noMainlineAuthority":
                        policy = policy with { NoMainlineAuthority = Boolean(value) };
                        break;
                    case "subsidiary":
                        policy = policy with { Subsidiary = Boolean(value) };
                        break;
                    case "visibleDistanceFraction":
                        var fraction = Number(value);
                        // The fraction must lie in the range (0, 1]; 0 itself is refused.
                        if (fraction is <= 0 or > 1) throw Invalid();
                        policy = policy with { VisibleDistanceFraction = fraction };
                        break;
                    case "passagePermission":
                        policy = policy with
                        {
                            PassagePermission = Choice(value,
                                "SignalPassage", "OccupiedTargetEntry", "ShuntingOnly")
                        };
                        break;
                    case "releaseAt":
                        policy = policy with
                        {
                            ReleaseAt = Choice(value,
                                "NextSignal", "DesignatedTarget", "NextSignalOrDesignatedTarget",
                                "BlockExit", "TurnoutClear", "RequestEnd")
                        };
                        break;
                    case "allowedMovementPurposes":
                        // There are one to three entries, each one of three names, with no
                        // repeats; three entries therefore means all three names.
                        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() is < 1 or > 3) throw Invalid();
                        var purposes = value.EnumerateArray()
                            .Select(item => Choice(item, "Normal", "Hostler", "Coupling"))
                            .ToImmutableArray();
                        if (purposes.Distinct(StringComparer.Ordinal).Count() != purposes.Length) throw Invalid();
                        policy = policy with { AllowedMovementPurposes = purposes };
                        break;
                    case "expectNextSignal":
                        policy = policy with { ExpectedNextSignal = Text(value) };
                        break;
                    case "pzbMagnetFrequency":
                        // Only exactly 1000 is accepted.
                        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var hz) || hz != 1000)
                        {
                            throw Invalid();
                        }
                        policy = policy with { PzbMagnetFrequency = hz };
                        break;
                    // The descriptor strings stored here (scope, purpose, vigilance, principle)
                    // drive the derivation after the loop.
                    case "scope":
                        descriptors.Add(property.Name,
                            Choice(value, "Rangierfahrt", "OpZichtRijden"));
                        break;
                    case "purpose":
                        descriptors.Add(property.Name,
                            Choice(value, "RestrictedSpeedEnforcement", "OccupiedPlatformEntry", "SubstituteCallingOn"));
                        break;
                    case "operatingMode":
                        descriptors.Add(property.Name, Choice(value, "Vorsicht"));
                        break;
                    case "principle":
                        descriptors.Add(property.Name, Choice(value, "PrepareToStop"));
                        break;
                    case "vigilance":
                        descriptors.Add(property.Name,
                            Choice(value, "PrepareToStopWithinHalfRangeOfVision"));
                        break;
                    case "speedClass":
                        descriptors.Add(property.Name, Choice(value, "Restricted", "CallingOn"));
                        break;
                    case "spanishName" or "russianTerm" or "koreanAspectName"
                        or "aspectName" or "russianAspectName":
                        descriptors.Add(property.Name, Text(value));
                        break;
                    // A null reason is skipped and treated as absent, though its name still counts
                    // in seen.
                    case "reason":
                        if (value.ValueKind != JsonValueKind.Null)
                        {
                            descriptors.Add(property.Name, Text(value));
                        }
                        break;
                    case "trilingual":
                        // One to eight entries, each a valid Text string; repeated strings are
                        // allowed.
                        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() is < 1 or > 8)
                        {
                            throw Invalid();
                        }
                        policy = policy with { Trilingual = value.EnumerateArray().Select(Text).ToImmutableArray() };
                        break;
                    default:
                        throw Invalid();
                }
            }
            // At least one speed or visibility indicator is required. For example,
            // {"stopFirst":true} parses but is rejected here.
            if (seen.Count == 0 || (policy.MaximumSpeedMph is null && policy.MaximumStep is null
                && policy.ExpectedNextSignal is null && policy.VisibleDistanceFraction is null
                && policy.HalfRangeOfVision != true && policy.FahrenAufSicht != true))
            {
                throw Invalid();
            }
            // A half-range flag or vigilance descriptor caps visibility at 0.5. An authored 0.8
            // becomes 0.5, 0.3 stays 0.3, and an absent fraction becomes 0.5.
            var visibility = policy.VisibleDistanceFraction;
            if (policy.HalfRangeOfVision == true
                || descriptors.GetValueOrDefault("vigilance") == "PrepareToStopWithinHalfRangeOfVision")
            {
                visibility = Minimum(visibility, 0.5m);
            }
            // The cap at 1 is never lower than a validated fraction, but it turns an absent
            // fraction into 1, which makes PrepareToStop true below.
            if (policy.FahrenAufSicht == true) visibility = Minimum(visibility, 1m);
            // Shunting applies if either the flag or the Rangierfahrt scope says so.
            var shuntOnly = policy.ShuntOnly == true
                || descriptors.GetValueOrDefault("scope") == "Rangierfahrt";
            var purpose = descriptors.GetValueOrDefault("purpose");
            // An explicit passagePermission wins. Otherwise shunting gives ShuntingOnly, then
            // OccupiedPlatformEntry gives OccupiedTargetEntry, then Permissive or
            // SubstituteCallingOn gives SignalPassage, and anything else gives null.
            var permission = policy.PassagePermission ?? (shuntOnly ? "ShuntingOnly" :
                purpose == "OccupiedPlatformEntry" ? "OccupiedTargetEntry" :
                policy.Permissive == true || purpose == "SubstituteCallingOn" ? "SignalPassage" : null);
            // A shunting movement can only carry ShuntingOnly; an explicit SignalPassage with
            // shuntOnly set is rejected.
            if (shuntOnly && permission != "ShuntingOnly") throw Invalid();
            // PrepareToStop, MovementPurpose and the two dictionaries have no JSON keys of their
            // own, so their values always come from this derivation.
            return policy with
            {
                VisibleDistanceFraction = visibility,
                PrepareToStop = descriptors.ContainsKey("principle") || visibility is not null,
                MovementPurpose = shuntOnly ? "Shunting" :
                    purpose == "OccupiedPlatformEntry" ? "OccupiedPlatformEntry" : null,
                PassagePermission = permission,
                AuthoredNumericBounds = bounds.ToImmutable(),
                Descriptors = descriptors.ToImmutable()
            };
        }
        catch (JsonException)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// TryGetDecimal fails for numbers outside the decimal range, such as 1e400, which are then
    /// rejected.
    /// </summary>
    private static decimal Number(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var result))
        {
            throw Invalid();
        }
        return result;
    }

    private static bool Boolean(JsonElement value)
    {
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw Invalid();
        }
        return value.GetBoolean();
    }

    /// <summary>
    /// Text must be a string of 1 to 128 characters, with no leading or trailing whitespace and no
    /// control characters.
    /// </summary>
    private static string Text(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { Length: > 0 and <= 128 } text
            || text != text.Trim() || text.Any(char.IsControl))
        {
            throw Invalid();
        }
        return text;
    }

    /// <summary>
    /// Matching is ordinal, so "normal" does not match "Normal".
    /// </summary>
    private static string Choice(JsonElement value, params string[] choices)
    {
        var text = Text(value);
        if (!choices.Contains(text, StringComparer.Ordinal)) throw Invalid();
        return text;
    }

    /// <summary>
    /// Null means no bound, so Minimum(null, 0.5) is 0.5 and Minimum(0.8, 0.5) is 0.5.
    /// </summary>
    private static decimal? Minimum(decimal? left, decimal? right)
        => left is null ? right : right is null ? left : Math.Min(left.Value, right.Value);

    private static InvalidDataException Invalid()
        => new("restricted_speed_rule_parameters_unsupported");
}

/// <summary>
/// The nullable members let a record tell an absent value apart from an authored false or zero.
/// </summary>
public sealed record NativeRestrictedSpeedParameters
{
    public decimal? MaximumSpeedMph { get; init; }
    public int? MaximumStep { get; init; }
    public bool? StopFirst { get; init; }
    public bool? ThenRestrictedSpeed { get; init; }
    public bool? Permissive { get; init; }
    public decimal? VisibleDistanceFraction { get; init; }
    public bool PrepareToStop { get; init; }
    public string? MovementPurpose { get; init; }
    /// <summary>
    /// These collections start empty rather than default, so they can be enumerated even when the
    /// JSON omitted the property.
    /// </summary>
    public ImmutableArray<string> AllowedMovementPurposes { get; init; } = [];
    public string? PassagePermission { get; init; }
    public string? ReleaseAt { get; init; }
    public string? ExpectedNextSignal { get; init; }
    public int? PzbMagnetFrequency { get; init; }
    public bool? HalfRangeOfVision { get; init; }
    public bool? FahrenAufSicht { get; init; }
    public bool? ShuntOnly { get; init; }
    public bool? NoMainlineAuthority { get; init; }
    public bool? Subsidiary { get; init; }
    /// <summary>
    /// Maps each authored speed key to its original, unconverted number.
    /// </summary>
    public ImmutableDictionary<string, decimal> AuthoredNumericBounds { get; init; } =
        ImmutableDictionary<string, decimal>.Empty;
    /// <summary>
    /// Holds the validated descriptor strings by property name, including the ones that drove the
    /// derivation.
    /// </summary>
    public ImmutableDictionary<string, string> Descriptors { get; init; } =
        ImmutableDictionary<string, string>.Empty;
    public ImmutableArray<string> Trilingual { get; init; } = [];
}
