/*
 * Loads two embedded JSON rule documents once, when the type is initialized: a catalogue of native
 * marker reset modes and a default reset. It then serves them through lookups. Load reads the
 * modes first because the defaults document's "reset" field is resolved against the mode names
 * that step produced. Any mismatch raises InvalidDataException, or JsonException from parsing, so
 * a bad resource fails type initialization. Admits runs the same Load path on caller-supplied text
 * and reports success instead of keeping the result.
 */
namespace RenvaTor.Runtime.Core;

using RenvaTor.Runtime.Core.Organizations;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

internal static class NativeMarkerResetRules
{
    /// <summary>
    /// Encodes both strings as UTF-8 and discards the loaded result. Only InvalidDataException and
    /// JsonException become false; any other exception propagates to the caller.
    /// </summary>
    internal static bool Admits(string modes, string defaults)
    {
        try { Load(System.Text.Encoding.UTF8.GetBytes(modes), System.Text.Encoding.UTF8.GetBytes(defaults)); }
        catch (Exception exception) when (exception is InvalidDataException or System.Text.Json.JsonException) { return false; }
        return true;
    }

    /// <summary>
    /// Names appear in the same order as the modes array in the embedded document.
    /// </summary>
    internal static ImmutableArray<string> ModeNames => Rules.Order;
    internal static string ModesCitation => Rules.ModesCitation;
    internal static string DefaultCitation => Rules.DefaultCitation;
    /// <summary>
    /// Lookup is ordinal and case-sensitive; a null or unknown name yields null rather than
    /// throwing.
    /// </summary>
    internal static NativeMarkerResetMode? Mode(string mode) => mode is not null && Rules.Modes.TryGetValue(mode, out var value) ? value : null;
    /// <summary>
    /// A null projection falls back to the embedded default with Defaulted true; otherwise the
    /// projection is returned unchanged with Defaulted false.
    /// </summary>
    internal static NativeMarkerEffectiveReset Effective(OrganizationBlockMarkerReset? projected) => projected is null ? new(Rules.Default, true) : new(projected, false);

    /// <summary>
    /// This table and the three below map the exact JSON spellings to enum values. Matching is
    /// ordinal, so "TimerMs" or "Timer" are not recognized.
    /// </summary>
    private static readonly ImmutableDictionary<string, NativeMarkerResetParameter> Parameters = new Dictionary<string, NativeMarkerResetParameter>(StringComparer.Ordinal)
    {
        ["none"] = NativeMarkerResetParameter.None,
        ["timerMs"] = NativeMarkerResetParameter.TimerMs,
        ["indicatorId"] = NativeMarkerResetParameter.IndicatorId
    }.ToImmutableDictionary(StringComparer.Ordinal);

    private static readonly ImmutableDictionary<string, NativeMarkerResetTrigger> Triggers = new Dictionary<string, NativeMarkerResetTrigger>(StringComparer.Ordinal)
    {
        ["none"] = NativeMarkerResetTrigger.None,
        ["request"] = NativeMarkerResetTrigger.Request,
        ["timer"] = NativeMarkerResetTrigger.Timer,
        ["indicatorActivation"] = NativeMarkerResetTrigger.IndicatorActivation,
        ["indicatorDeactivationOrPoll"] = NativeMarkerResetTrigger.IndicatorDeactivationOrPoll,
        ["unestablished"] = NativeMarkerResetTrigger.Unestablished
    }.ToImmutableDictionary(StringComparer.Ordinal);

    private static readonly ImmutableDictionary<string, NativeMarkerActivation> Activations = new Dictionary<string, NativeMarkerActivation>(StringComparer.Ordinal)
    {
        ["turnsOn"] = NativeMarkerActivation.TurnsOn,
        ["flips"] = NativeMarkerActivation.Flips
    }.ToImmutableDictionary(StringComparer.Ordinal);

    private static readonly ImmutableDictionary<string, NativeMarkerInputOff> InputsOff = new Dictionary<string, NativeMarkerInputOff>(StringComparer.Ordinal)
    {
        ["holds"] = NativeMarkerInputOff.Holds,
        ["clears"] = NativeMarkerInputOff.Clears,
        ["clearsWithoutIndicator"] = NativeMarkerInputOff.ClearsWithoutIndicator,
        ["restartsTimer"] = NativeMarkerInputOff.RestartsTimer,
        ["unestablished"] = NativeMarkerInputOff.Unestablished
    }.ToImmutableDictionary(StringComparer.Ordinal);

    private static readonly Loaded Rules = Load(Resource("NativeMarkerResetModes.json"), Resource("NativeMarkerResetDefaults.json"));

    private sealed record Loaded(ImmutableDictionary<string, NativeMarkerResetMode> Modes, ImmutableArray<string> Order, string ModesCitation, OrganizationBlockMarkerReset Default, string DefaultCitation);

    private static Loaded Load(byte[] modesJson, byte[] defaultsJson)
    {
        // Modes must exist before the reset is read, because the resolver lambda below looks names
        // up in them.
        var (modes, order, modesCitation) = LoadModes(modesJson);
        using var document = Parse(defaultsJson);
        var root = document.RootElement;
        // Exactly rejects any extra or missing top-level property, not just missing ones.
        if (!Exactly(root, "version", "name", "citation", "reset") || !Header(root, out string defaultCitation)) throw Invalid();
        var (reset, rejection) = OrganizationBlockMarkerReset.Read(
            RuntimeDefinitionJson.Field(root, "reset"),
            name => modes.TryGetValue(name, out var value) ? value : null);
        // Either a null reset or any rejection from Read, including an unknown mode name, makes
        // the defaults invalid.
        if (reset is null || rejection is not null) throw Invalid();
        return new(modes, order, modesCitation, reset, defaultCitation);
    }

    private static (ImmutableDictionary<string, NativeMarkerResetMode>, ImmutableArray<string>, string) LoadModes(byte[] json)
    {
        string citation;
        JsonElement modes;
        // The document is disposed at the end of this block, so every value is copied out as a
        // string or enum before returning.
        using (var document = Parse(json))
        {
            var root = document.RootElement;
            if (!Exactly(root, "version", "name", "citation", "modes") ||
                !Header(root, out citation) ||
                (modes = RuntimeDefinitionJson.Field(root, "modes")).ValueKind is not JsonValueKind.Array ||
                modes.GetArrayLength() is < 1 or > 16) throw Invalid();
            var byName = ImmutableDictionary.CreateBuilder<string, NativeMarkerResetMode>(StringComparer.Ordinal);
            var order = ImmutableArray.CreateBuilder<string>();
            foreach (var value in modes.EnumerateArray())
            {
                // pollMs counts as present unless Field yields an Undefined element; its presence
                // widens the allowed property set by exactly that one name.
                bool polling = RuntimeDefinitionJson.Field(value, "pollMs") is not { ValueKind: JsonValueKind.Undefined };
                string[] expectedProperties = ["mode", "parameter", "onActivation", "onInputOff", "resetsOn", "forcedLiftsVeto"];
                // Per entry, mode must be 1 to 40 ASCII letters and not already seen, each enum
                // field must be a known spelling, and forcedLiftsVeto must be a JSON boolean.
                // Example: a second entry named "timer" fails the ContainsKey check.
                if (!(polling ? Exactly(value, [.. expectedProperties, "pollMs"]) : Exactly(value, expectedProperties)) ||
                    RuntimeDefinitionJson.Field(value, "mode") is not { ValueKind: JsonValueKind.String } modeName ||
                    modeName.GetString() is not { Length: > 0 and <= 40 } mode ||
                    mode.Any(character => !char.IsAsciiLetter(character)) ||
                    byName.ContainsKey(mode) ||
                    RuntimeDefinitionJson.Field(value, "parameter") is not { ValueKind: JsonValueKind.String } parameterName ||
                    !Parameters.TryGetValue(parameterName.GetString(), out var parameter) ||
                    RuntimeDefinitionJson.Field(value, "resetsOn") is not { ValueKind: JsonValueKind.String } triggerName ||
                    !Triggers.TryGetValue(triggerName.GetString(), out var trigger) ||
                    RuntimeDefinitionJson.Field(value, "onActivation") is not { ValueKind: JsonValueKind.String } activationName ||
                    !Activations.TryGetValue(activationName.GetString(), out var activation) ||
                    RuntimeDefinitionJson.Field(value, "onInputOff") is not { ValueKind: JsonValueKind.String } inputOffName ||
                    !InputsOff.TryGetValue(inputOffName.GetString(), out var inputOff) ||
                    RuntimeDefinitionJson.Field(value, "forcedLiftsVeto") is not { ValueKind: JsonValueKind.True or JsonValueKind.False } veto)
                    throw Invalid();
                bool forcedLiftsVeto = veto.ValueKind is JsonValueKind.True;
                int? pollMs = null;
                if (polling)
                {
                    var poll = RuntimeDefinitionJson.Field(value, "pollMs");
                    // TryGetInt32 fails for fractions, so 1.5 is rejected, as are 0 and 60001; 250
                    // is accepted.
                    if (poll.ValueKind is not JsonValueKind.Number || !poll.TryGetInt32(out int milliseconds) || milliseconds is < 1 or > 60000) throw Invalid();
                    pollMs = milliseconds;
                }
                // && binds tighter than ||, so each line is one independent rule. A timer trigger
                // needs a timerMs parameter, and indicator triggers or clearsWithoutIndicator need
                // indicatorId. restartsTimer needs a timer trigger, and pollMs is present exactly
                // when the trigger is indicatorDeactivationOrPoll. flips requires trigger none,
                // and trigger none cannot lift the veto. Example: resetsOn "timer" with parameter
                // "none" throws.
                if (trigger is NativeMarkerResetTrigger.Timer && parameter is not NativeMarkerResetParameter.TimerMs ||
                    (trigger is NativeMarkerResetTrigger.IndicatorActivation or NativeMarkerResetTrigger.IndicatorDeactivationOrPoll || inputOff is NativeMarkerInputOff.ClearsWithoutIndicator) &&
                    parameter is not NativeMarkerResetParameter.IndicatorId ||
                    inputOff is NativeMarkerInputOff.RestartsTimer && trigger is not NativeMarkerResetTrigger.Timer ||
                    polling != (trigger is NativeMarkerResetTrigger.IndicatorDeactivationOrPoll) ||
                    activation is NativeMarkerActivation.Flips && trigger is not NativeMarkerResetTrigger.None ||
                    trigger is NativeMarkerResetTrigger.None && forcedLiftsVeto)
                    throw Invalid();
                byName[mode] = new NativeMarkerResetMode(mode, parameter, trigger, forcedLiftsVeto)
                {
                    PollMs = pollMs,
                    OnActivation = activation,
                    OnInputOff = inputOff
                };
                // Recording the name separately keeps the document order, which the dictionary
                // does not preserve.
                order.Add(mode);
            }
            return (byName.ToImmutable(), order.ToImmutable(), citation);
        }
    }

    private static byte[] Resource(string file)
    {
        var assembly = typeof(NativeMarkerResetRules).Assembly;
        // Single throws InvalidOperationException unless exactly one manifest resource ends with
        // ".Rules." plus the file name.
        string name = assembly.GetManifestResourceNames().Single(name => name.EndsWith(".Rules." + file, StringComparison.Ordinal));
        // A missing stream is reported as invalid rules rather than a null reference.
        using var stream = assembly.GetManifestResourceStream(name) ?? throw Invalid();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Input must be 1 to 8192 bytes; empty or larger input is rejected before parsing, and
    /// malformed JSON surfaces as JsonException.
    /// </summary>
    private static JsonDocument Parse(byte[] json) => json.Length is > 0 and <= 8_192 ? JsonDocument.Parse(json) : throw Invalid();
    /// <summary>
    /// Compares sorted property names, so order does not matter. A duplicated JSON property appears
    /// twice and fails the match; non-objects always fail.
    /// </summary>
    private static bool Exactly(JsonElement value, params string[] names) => value.ValueKind is JsonValueKind.Object && value.EnumerateObject().Select(property => property.Name).Order(StringComparer.Ordinal).SequenceEqual(names.Order(StringComparer.Ordinal), StringComparer.Ordinal);

    /// <summary>
    /// Validates the shared header: version must be the integer 1, name a non-blank string, and
    /// citation a string of 1 to 1024 characters.
    /// </summary>
    private static bool Header(JsonElement root, out string citation)
    {
        // Assigned up front so the out parameter is set on every failing return.
        citation = "";
        if (RuntimeDefinitionJson.Field(root, "version") is not { ValueKind: JsonValueKind.Number } version ||
            !version.TryGetInt32(out int number) || number is not 1 ||
            RuntimeDefinitionJson.Field(root, "name") is not { ValueKind: JsonValueKind.String } name ||
            string.IsNullOrWhiteSpace(name.GetString()) ||
            RuntimeDefinitionJson.Field(root, "citation") is not { ValueKind: JsonValueKind.String } documentedCitation ||
            documentedCitation.GetString() is not { Length: > 0 and <= 1_024 } value)
            return false;
        citation = value;
        return true;
    }

    /// <summary>
    /// Both documents share one fixed message, which is also the exception type Admits treats as
    /// rejection.
    /// </summary>
    private static InvalidDataException Invalid() => new("native_marker_reset_rules_invalid");
}

/// <summary>
/// Pairs the reset in force with whether it came from the embedded default rather than a
/// projection.
/// </summary>
internal sealed record NativeMarkerEffectiveReset(OrganizationBlockMarkerReset Reset, bool Defaulted);
