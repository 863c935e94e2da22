/*
 * Loads signaling-system definitions from JSON into a catalog keyed by system code, ignoring case.
 * Read parses the rows and passes each one to a schema reader chosen by its schemaVersion. The
 * readers reject unknown fields through Only, demand arrays through RequiredRows, and build
 * SignalingSystemDefinition objects. That constructor checks codes, speeds, indications,
 * block-exit groupings and rule head counts again before it exposes read-only views. Progression
 * matching is handed to a NativeSignalCalculationPolicy, which defaults to Defaults.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>The signaling systems read from one definition, keyed by code.</summary>
internal sealed class SignalingCatalog
{
    /// <summary>
    /// A catalog with no systems, returned by Read for null input, so Find gives null for any code.
    /// </summary>
    internal static SignalingCatalog Empty { get; } = new([]);

    internal SignalingCatalog(IEnumerable<SignalingSystemDefinition> systems)
    {
        // Keys ignore case, so systems coded "ABC" and "abc" count as duplicates and the
        // constructor throws.
        var byCode = new Dictionary<string, SignalingSystemDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var system in systems) if (!byCode.TryAdd(system.Code, system))
            throw new InvalidDataException("Signaling system is duplicated.");
        Systems = new ReadOnlyDictionary<string, SignalingSystemDefinition>(byCode);
    }

    internal IReadOnlyDictionary<string, SignalingSystemDefinition> Systems { get; }
    /// <summary>
    /// The newest signaling-system schema this loader reads. Schema 1 gives
    /// each aspect its own speed limit; schema 2 names the indication each
    /// aspect shows and adds its lamp heads
    /// (<see cref="SignalIndicationDefinition"/>).
    /// </summary>
    internal const int NewestSchema = 2;
    /// <summary>
    /// Gives null rather than throwing when no system has the code.
    /// </summary>
    internal SignalingSystemDefinition? Find(string code) => Systems.GetValueOrDefault(code);
    /// <summary>
    /// Null bytes mean no definition was supplied, so Empty is returned. Otherwise every parsed row
    /// becomes one system, and the constructor enumerates them at once, so bad rows throw during
    /// Read.
    /// </summary>
    internal static SignalingCatalog Read(ReadOnlyMemory<byte>? bytes) => bytes is null ? Empty : new(RuntimeDefinitionJson.Rows(RuntimeDefinitionJson.Parse(bytes.Value)).Select(ReadSystem));

    private static SignalingSystemDefinition ReadSystem(JsonElement row)
    {
        // A row without schemaVersion is treated as schema 1.
        var schema = RuntimeDefinitionJson.Number(row, "schemaVersion", 1);
        // Only 1 through NewestSchema are accepted, so 0 or 3 throws. The code is quoted in the
        // message only when the row is an object; otherwise it is left empty.
        if (schema is < 1 or > NewestSchema)
            throw new InvalidDataException("Signaling system '" + (row.ValueKind == JsonValueKind.Object ? RuntimeDefinitionJson.Text(row, "code") : "") + "' requires an unsupported schema version.");
        if (schema == 1) return ReadSchemaOne(row);
        return ReadSchemaTwo(row);
    }

    // Schema 1: every aspect carries its own limit and the system states no
    // indication table.
    private static SignalingSystemDefinition ReadSchemaOne(JsonElement row)
    {
        // Schema 1 allows no "indications" field, so a row that mixes the schemas fails here.
        Only(row, "code", "aspects", "rules", "schemaVersion");
        return new(
            RuntimeDefinitionJson.Text(row, "code"),
            RequiredRows(row, "aspects").Select(a =>
            {
                Only(a, "code", "name", "maxSpeedMph", "ruleNumber", "restrictiveness");
                // No indication is attached, which the system constructor requires when it was
                // given no indications.
                return new SignalAspectDefinition(RuntimeDefinitionJson.Text(a, "code"),
                    RuntimeDefinitionJson.Text(a, "name"), NullableNumber(a, "maxSpeedMph"),
                    NullableText(a, "ruleNumber"), RuntimeDefinitionJson.Number(a, "restrictiveness", 0));
            }),
            ReadRules(row));
    }

    // Schema 2: named indications with passenger and freight limits, and
    // aspects that name one of them, with a block-exit grouping and the
    // lamp configuration of each head.
    private static SignalingSystemDefinition ReadSchemaTwo(JsonElement row)
    {
        // Schema 2 adds "indications" to the fields allowed on the system row.
        Only(row, "code", "indications", "aspects", "rules", "schemaVersion");
        var code = RuntimeDefinitionJson.Text(row, "code");
        // Materialised with ToArray so that the lookup table and the array handed to the
        // constructor hold the same objects, which the constructor compares against each aspect's
        // indication.
        var indications = RequiredRows(row, "indications").Select(i =>
        {
            Only(i, "code", "passengerMaxMph", "freightMaxMph");
            return new SignalIndicationDefinition(RuntimeDefinitionJson.Text(i, "code"),
                NullableNumber(i, "passengerMaxMph"), NullableNumber(i, "freightMaxMph"));
        }).ToArray();
        // Finds duplicates early, with the offending code in the message. The comparison ignores
        // case, as in the constructor.
        var byCode = new Dictionary<string, SignalIndicationDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var indication in indications)
            if (!byCode.TryAdd(indication.Code, indication))
                throw new InvalidDataException($"Signaling indication '{indication.Code}' is duplicated.");
        // This Select stays lazy until the constructor enumerates the aspects, so these errors
        // come after the indication checks at this level.
        var aspects = RequiredRows(row, "aspects").Select(a =>
        {
            Only(a, "code", "name", "indication", "exit", "ruleNumber", "restrictiveness", "absolute", "heads");
            var indicationCode = RuntimeDefinitionJson.Text(a, "indication");
            // An aspect must name an indication stated in this same row, matched without regard to
            // case.
            if (!byCode.TryGetValue(indicationCode, out var indication))
                throw new InvalidDataException($"Signaling aspect '{RuntimeDefinitionJson.Text(a, "code")}' names indication '{indicationCode}', which its system does not state.");
            // Each aspect must carry a heads array. A lamp with no flashing field is steady.
            var heads = RequiredRows(a, "heads").Select(h =>
            {
                Only(h, "position", "color", "flashing");
                return new SignalHeadLamp(RuntimeDefinitionJson.Text(h, "position"),
                    RuntimeDefinitionJson.Text(h, "color"), RuntimeDefinitionJson.Flag(h, "flashing", false));
            });
            return SignalAspectDefinition.FromIndication(RuntimeDefinitionJson.Text(a, "code"),
                RuntimeDefinitionJson.Text(a, "name"), indication,
                RuntimeDefinitionJson.Text(a, "exit"), NullableText(a, "ruleNumber"),
                RuntimeDefinitionJson.Number(a, "restrictiveness", 0),
                RuntimeDefinitionJson.Flag(a, "absolute", false), heads);
        });
        return new SignalingSystemDefinition(code, aspects, ReadRules(row), indications);
    }

    /// <summary>
    /// Both schemas read their progression rules this same way.
    /// </summary>
    private static IEnumerable<SignalProgressionRule> ReadRules(JsonElement row)
        => RequiredRows(row, "rules").Select(r =>
        {
            // minNumberOfHeads and divergingSpeedClass may be absent. The constructor rejects a
            // head count of zero or less.
            Only(r, "nextAspectCode", "resultingAspectCode", "isDivergingRoute", "divergingSpeedClass", "minNumberOfHeads", "isDistantSignal");
            return new SignalProgressionRule(RuntimeDefinitionJson.Text(r, "nextAspectCode"),
                RuntimeDefinitionJson.Text(r, "resultingAspectCode"),
                RuntimeDefinitionJson.Flag(r, "isDivergingRoute", false),
                NullableText(r, "divergingSpeedClass"), NullableNumber(r, "minNumberOfHeads"),
                RuntimeDefinitionJson.Flag(r, "isDistantSignal", false));
        });

    private static JsonElement[] RequiredRows(JsonElement row, string name)
    {
        // A field that is missing or not an array throws. For example, "aspects": {} gives
        // "Signaling aspects must be an array."
        var value = RuntimeDefinitionJson.Field(row, name);
        return value.ValueKind == JsonValueKind.Array ? RuntimeDefinitionJson.Rows(value) : throw new InvalidDataException($"Signaling {name} must be an array.");
    }
    /// <summary>A row must be an object and name only the given fields.</summary>
    private static void Only(JsonElement row, params string[] names)
    {
        // Fields are compared without regard to case, so "Code" is accepted. The method rejects
        // extra fields but does not require any to be present.
        if (row.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Signaling row must be an object.");
        foreach (var property in row.EnumerateObject()) if (!names.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Unknown signaling field '" + property.Name + "'.");
    }
    /// <summary>
    /// An absent or null field yields null; anything else goes through Number.
    /// </summary>
    private static int? NullableNumber(JsonElement row, string name) { var value = RuntimeDefinitionJson.Field(row, name); return value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : RuntimeDefinitionJson.Number(row, name); }
    /// <summary>
    /// The text counterpart of NullableNumber: an absent or null field is null, and anything else
    /// is read with Text.
    /// </summary>
    private static string? NullableText(JsonElement row, string name) { var value = RuntimeDefinitionJson.Field(row, name); return value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : RuntimeDefinitionJson.Text(row, name); }
}
/// <summary>One signaling system's named indications and the aspects its lamp configurations carry.</summary>
internal sealed class SignalingSystemDefinition
{
    /// <summary>
    /// Every part is validated before the read-only views are assigned. Passing no indications
    /// marks a schema 1 system.
    /// </summary>
    internal SignalingSystemDefinition(string code, IEnumerable<SignalAspectDefinition> aspects, IEnumerable<SignalProgressionRule> rules, IEnumerable<SignalIndicationDefinition>? indications = null)
    {
        Code = RequireText(code, "system code");
        ArgumentNullException.ThrowIfNull(aspects);
        ArgumentNullException.ThrowIfNull(rules);
        var stated = new Dictionary<string, SignalIndicationDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var indication in indications ?? [])
        {
            ArgumentNullException.ThrowIfNull(indication);
            RequireText(indication.Code, "indication code");
            // A null speed counts as 0 for the sign test. Passenger and freight speeds must be
            // zero together or nonzero together: passenger 0 with freight 10 throws, and passenger
            // null with freight 0 also throws, because only the freight test equals 0.
            if ((indication.PassengerMaxSpeedMph ?? 0) < 0 || (indication.FreightMaxSpeedMph ?? 0) < 0 || (indication.PassengerMaxSpeedMph == 0) != (indication.FreightMaxSpeedMph == 0) || !stated.TryAdd(indication.Code, indication))
                throw new InvalidDataException("Signaling indication '" + indication.Code + "' is invalid or duplicated.");
        }
        var byCode = new Dictionary<string, SignalAspectDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var aspect in aspects)
        {
            ArgumentNullException.ThrowIfNull(aspect);
            RequireText(aspect.Code, "aspect code"); RequireText(aspect.Name, "aspect name");
            // A negative speed or restrictiveness throws, as does an aspect code already used,
            // regardless of case.
            if ((aspect.MaxSpeedMph ?? 0) < 0 || aspect.Restrictiveness < 0 || !byCode.TryAdd(aspect.Code, aspect))
                throw new InvalidDataException("Signaling aspect is invalid or duplicated.");
            // A schema-two aspect's indication is one the system says it displays.
            if (stated.Count > 0 ? aspect.Indication is null || stated.GetValueOrDefault(aspect.Indication.Code) != aspect.Indication || aspect.Indication.MaxSpeedMph(NativeTrainType.Unknown) != aspect.MaxSpeedMph
                : aspect.Indication is not null) throw new InvalidDataException("Signaling aspect '" + aspect.Code + "' does not name one of its system's indications.");
            // The exit word must match an entry in ExitWords exactly, with case. An indication
            // whose IsStop is true also requires the exit "stop".
            if (aspect.Indication is { } shown && (aspect.Exit is null || !SignalAspectDefinition.ExitWords.Contains(aspect.Exit, StringComparer.Ordinal) || shown.IsStop && aspect.Exit != "stop"))
                throw new InvalidDataException("Signaling aspect '" + aspect.Code + "' has no block-exit grouping its indication allows.");
            // Lamp position and colour are checked with the same nonblank, no-control-character
            // rule as the codes.
            foreach (var head in aspect.Heads) { RequireText(head.Position, "lamp position"); RequireText(head.Colour, "lamp colour"); }
        }
        // The rules are copied once, so the caller's sequence is enumerated a single time and
        // later changes to it do not reach Rules.
        var rulesCopy = rules.ToArray();
        foreach (var rule in rulesCopy)
        {
            ArgumentNullException.ThrowIfNull(rule);
            RequireText(rule.NextAspectCode, "next aspect code"); RequireText(rule.ResultingAspectCode, "resulting aspect code");
            if (rule.DivergingSpeedClass is not null) RequireText(rule.DivergingSpeedClass, "diverging speed class");
            // A null head count passes this test; only zero or a negative count throws.
            if (rule.MinNumberOfHeads is <= 0) throw new InvalidDataException("Signal rule requires a positive head count.");
        }
        Aspects = new ReadOnlyDictionary<string, SignalAspectDefinition>(byCode);
        Rules = Array.AsReadOnly(rulesCopy);
        // For a schema 1 system this dictionary is empty.
        Indications = new ReadOnlyDictionary<string, SignalIndicationDefinition>(stated);
    }

    internal string Code { get; }
    internal IReadOnlyDictionary<string, SignalAspectDefinition> Aspects { get; }
    internal IReadOnlyList<SignalProgressionRule> Rules { get; }
    internal IReadOnlyDictionary<string, SignalIndicationDefinition> Indications { get; }
    /// <summary>
    /// Uses the default policy; the overload below takes a custom one.
    /// </summary>
    internal SignalProgressionRule? MatchProgression(SignalCalculationContext context) => MatchProgression(context, NativeSignalCalculationPolicy.Defaults);

    internal SignalProgressionRule? MatchProgression(SignalCalculationContext context, NativeSignalCalculationPolicy policy)
        => MatchProgressionObserved(context, policy).Rule;

    /// <summary>
    /// A null policy falls back to Defaults. The other overloads return only the Rule from the
    /// selection produced here.
    /// </summary>
    internal NativeSignalProgressionSelection MatchProgressionObserved(
        SignalCalculationContext context,
        NativeSignalCalculationPolicy? policy = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        return (policy ?? NativeSignalCalculationPolicy.Defaults)
            .SelectProgressionObserved(this, context);
    }

    /// <summary>
    /// Null, empty or whitespace-only text, and text holding any control character such as a tab,
    /// throw InvalidDataException. Otherwise the value is returned unchanged, so calls can be used
    /// inline.
    /// </summary>
    private static string RequireText(string value, string field) => string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl) ? throw new InvalidDataException("Signaling " + field + " must be nonblank text.") : value;
}
/// <summary>
/// The interlocking path opened by a specific exit signal, including its immediately conflicting route records.
/// </summary>
internal sealed record SignalInterlockingDefinition(
    string Id,
    string EntranceSignalId,
    string ExitSignalId,
    IReadOnlyList<string> ConflictingRouteIds,
    JsonElement Data)
{
    /// <summary>
    /// Init-only, so it can be set in an object initializer after the positional parameters.
    /// </summary>
    internal RouteControlPoint ControlPoint { get; init; }
}
