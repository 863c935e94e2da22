/*
 * Turns an optional JSON array of per-node turnout control rows into a frozen lookup of
 * definitions keyed by TurnoutIdentity. It also keeps a list of diagnostic strings for the values
 * it fell back on. Read is the entry point: it checks each row's node against the declared graph
 * nodes and resolves type, ownership, addresses, restrictions and wiring through the helper
 * methods. It expands a three-way turnout into two definitions with indices 1 and 2. Malformed
 * input raises InvalidDataException rather than a diagnostic, and a missing byte buffer yields
 * Absent, which IsPresent tells apart from an empty array.
 */
using System.Collections.Frozen;
using System.Text.Json;
using NorraTia.Domain.RenvaTor.ConfigJson;

namespace RenvaTor.Runtime.Core;

internal sealed class TurnoutControlCatalog
{
    /// <summary>
    /// Read checks this bound before processing any row: 10000 rows pass, 10001 are refused.
    /// </summary>
    internal const int MaximumRows = 10000;
    internal const string ThreeWayWiringPaired = "paired";
    internal const string ThreeWayWiringSwapped = "swapped";
    internal const string ThreeWayWiringSingle = "single";

    /// <summary>
    /// Read returns this shared instance when no bytes are given; IsPresent is false and both
    /// collections are empty, whereas a present but empty array gives IsPresent true.
    /// </summary>
    internal static TurnoutControlCatalog Absent { get; } = new(false, [], []);

    internal bool IsPresent { get; }
    internal IReadOnlyDictionary<TurnoutIdentity, TurnoutControlDefinition> Controls { get; }
    internal IReadOnlyList<string> Diagnostics { get; }

    private TurnoutControlCatalog(bool present, IEnumerable<TurnoutControlDefinition> controls, IEnumerable<string> diagnostics)
    {
        this.IsPresent = present;
        // ToFrozenDictionary throws on a repeated key, which Read avoids by refusing repeated
        // nodes and by giving the two legs of a three-way the indices 1 and 2.
        this.Controls = controls.ToFrozenDictionary(c => c.Id);
        this.Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    /// <summary>
    /// Returns null when no definition has this identity, e.g. index 2 of an ordinary two-way
    /// turnout.
    /// </summary>
    internal TurnoutControlDefinition? Find(TurnoutIdentity id) =>
        this.Controls.GetValueOrDefault(id);

    internal static TurnoutControlCatalog Read(ReadOnlyMemory<byte>? bytes, IEnumerable<Guid> graphNodes)
    {
        if (bytes is null)
        {
            return TurnoutControlCatalog.Absent;
        }

        var document = RuntimeDefinitionJson.Parse(bytes.Value, 16777216);
        // A top-level object or scalar is refused here, as is an array longer than MaximumRows.
        if (document.ValueKind != JsonValueKind.Array || document.GetArrayLength() > TurnoutControlCatalog.MaximumRows)
        {
            throw new InvalidDataException("Turnout controls require a bounded bare array.");
        }

        // The declared set is frozen for repeated lookups; seen catches a node listed twice, so
        // each graph node gets at most one row.
        var declared = graphNodes.ToFrozenSet();
        var seen = new HashSet<Guid>();
        var controls = new List<TurnoutControlDefinition>();
        var diagnostics = new List<string>();
        foreach (var row in RuntimeDefinitionJson.Rows(document))
        {
            var node = RuntimeDefinitionJson.Id(row, "nodeGuid");
            if (!declared.Contains(node) || !seen.Add(node))
            {
                throw new InvalidDataException("Turnout control node is undeclared or duplicated.");
            }

            var typeText = RuntimeDefinitionJson.Text(row, "controlType", "powered");
            var ownershipText = RuntimeDefinitionJson.Text(row, "ownership", "dispatcher");
            // Only "powered" in any case gives Powered and only "local" gives Local; any other
            // text falls back to Manual or Dispatcher. The checks below add a diagnostic only when
            // the text is neither known spelling, so "MANUAL" is silent but "auto" is logged.
            var controlType = typeText.ToLowerInvariant() == "powered" ? TurnoutControlType.Powered : TurnoutControlType.Manual;
            var ownership = ownershipText.ToLowerInvariant() == "local" ? TurnoutOwnership.Local : TurnoutOwnership.Dispatcher;
            if (!typeText.Equals("powered", StringComparison.OrdinalIgnoreCase) &&
                !typeText.Equals("manual", StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.Add($"turnout_control_unknown_uses_manual:{node:D}");
            }

            if (!ownershipText.Equals("local", StringComparison.OrdinalIgnoreCase) &&
                !ownershipText.Equals("dispatcher", StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.Add($"turnout_ownership_unknown_uses_dispatcher:{node:D}");
            }

            // Absence stays distinct from false: an undeclared pulseMode or sendSwitchOff becomes
            // null rather than being read as a flag.
            var pulseElement = RuntimeDefinitionJson.Field(row, "pulseMode");
            var sendSwitchOffElement = RuntimeDefinitionJson.Field(row, "sendSwitchOff");
            // Every row's own definition takes index 1. elementType is trimmed before it is stored
            // or passed to the restriction and wiring checks, so " turnout-three-way " still
            // matches below.
            var control = new TurnoutControlDefinition(
                new TurnoutIdentity(node, 1),
                controlType,
                ownership,
                Address(row, "dccAddress"),
                Address(row, "dccAddress2"),
                pulseElement.ValueKind == JsonValueKind.Undefined
                    ? null
                    : RuntimeDefinitionJson.Flag(row, "pulseMode"),
                RuntimeDefinitionJson.Number(row, "switchTimeMs"),
                RuntimeDefinitionJson.Text(row, "elementType", string.Empty).Trim(),
                Data: row)
            {
                OwnershipNeedsReview = RuntimeDefinitionJson.Flag(row, "ownershipNeedsReview"),
                SendSwitchOff =
                    sendSwitchOffElement.ValueKind == JsonValueKind.Undefined
                        ? null
                        : RuntimeDefinitionJson.Flag(row, "sendSwitchOff"),
                Restrictions = Restrictions(row, RuntimeDefinitionJson.Text(row, "elementType", string.Empty).Trim()),
                Wiring = Wiring(row, RuntimeDefinitionJson.Text(row, "elementType", string.Empty).Trim()),
            };
            // A three-way becomes two definitions on the same node; threeWayWiring defaults to
            // paired when absent.
            if (control.ElementType.Equals("turnout-three-way", StringComparison.OrdinalIgnoreCase))
            {
                var wiring = RuntimeDefinitionJson.Text(row, "threeWayWiring", TurnoutControlCatalog.ThreeWayWiringPaired).Trim();
                if (wiring.Equals(TurnoutControlCatalog.ThreeWayWiringSingle, StringComparison.OrdinalIgnoreCase))
                {
                    // SingleDecoder throws on a malformed block, so a single-wired row without a
                    // valid singleDecoder fails the whole read. Leg 2 copies leg 1, including
                    // SingleDecoder, but clears both addresses and the element type.
                    control = control with { SingleDecoder = TurnoutControlCatalog.SingleDecoder(row, control) };
                    controls.Add(control);
                    controls.Add(control with
                    {
                        Id = new TurnoutIdentity(node, 2),
                        DccAddress = null,
                        DccAddress2 = null,
                        ElementType = string.Empty,
                    });
                }
                else
                {
                    // paired and swapped build the same two definitions here; the choice survives
                    // only in the raw row kept in Data. Any other text logs a diagnostic and makes
                    // both legs Manual, because leg 2 is copied after this change.
                    if (!wiring.Equals(TurnoutControlCatalog.ThreeWayWiringPaired, StringComparison.OrdinalIgnoreCase) &&
                        !wiring.Equals(TurnoutControlCatalog.ThreeWayWiringSwapped, StringComparison.OrdinalIgnoreCase))
                    {
                        diagnostics.Add($"turnout_three_way_wiring_unknown_uses_manual:{node:D}");
                        control = control with { ControlType = TurnoutControlType.Manual };
                    }

                    controls.Add(control);
                    // Leg 2 takes dccAddress2 as its own primary address: with addresses 10 and
                    // 11, leg 1 keeps 10 and 11 while leg 2 gets 10's place filled by 11 and no
                    // second address.
                    controls.Add(control with
                    {
                        Id = new TurnoutIdentity(node, 2),
                        DccAddress = control.DccAddress2,
                        DccAddress2 = null,
                        ElementType = string.Empty,
                    });
                }
            }
            else
            {
                controls.Add(control);
            }
        }

        // The catalog is marked present even when the array held no rows.
        return new TurnoutControlCatalog(true, controls, diagnostics);
    }

    /// Reads a single-decoder three-way's declared facts: one accessory address, the
    /// normal/left/right aspect blocks and the addressing settings.
    internal static TurnoutSingleDecoder SingleDecoder(JsonElement row, TurnoutControlDefinition control)
    {
        // Every failure message leads with a reason code so callers can match on it.
        static InvalidDataException Invalid(string reason) => new(
            $"{reason}: a single-decoder three-way's singleDecoder is malformed.");

        var element = RuntimeDefinitionJson.Field(row, "singleDecoder");
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("turnout_single_decoder_aspects_invalid");
        }

        // A single decoder has one accessory address, so a declared dccAddress2 is refused.
        if (control.DccAddress2 is not null)
        {
            throw Invalid("turnout_single_decoder_address_invalid");
        }

        var value = new TurnoutSingleDecoder();
        foreach (var property in element.EnumerateObject())
        {
            switch (property.Name)
            {
                case "aspects":
                    if (property.Value.ValueKind != JsonValueKind.Object)
                    {
                        throw Invalid("turnout_single_decoder_aspects_invalid");
                    }

                    // JSON allows repeated property names and EnumerateObject yields each one, so
                    // this set refuses a second "normal". Because unknown names also throw, a
                    // count of 3 means normal, left and right were each given exactly once.
                    var seenAspects = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var aspect in property.Value.EnumerateObject())
                    {
                        // A fractional number such as 1.5, or one beyond Int32 range, fails
                        // TryGetInt32 and is refused.
                        if (aspect.Value.ValueKind != JsonValueKind.Number ||
                            !aspect.Value.TryGetInt32(out var block) ||
                            !seenAspects.Add(aspect.Name))
                        {
                            throw Invalid("turnout_single_decoder_aspects_invalid");
                        }

                        switch (aspect.Name)
                        {
                            case "normal": value.Aspects.Normal = block; break;
                            case "left": value.Aspects.Left = block; break;
                            case "right": value.Aspects.Right = block; break;
                            default: throw Invalid("turnout_single_decoder_aspects_invalid");
                        }
                    }

                    if (seenAspects.Count != 3)
                    {
                        throw Invalid("turnout_single_decoder_aspects_invalid");
                    }

                    break;

                case "addressing":
                    // A non-string addressing value is stored as an empty string rather than
                    // refused here; judging its content is left to Refusal.
                    value.Addressing = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString()
                        : string.Empty;
                    break;

                case "addressOffset":
                    if (property.Value.ValueKind != JsonValueKind.Number ||
                        !property.Value.TryGetInt32(out var offset))
                    {
                        throw Invalid("turnout_single_decoder_addressing_invalid");
                    }

                    value.AddressOffset = offset;
                    break;

                // Any unknown key is refused, reported under the aspects reason code.
                default:
                    throw Invalid("turnout_single_decoder_aspects_invalid");
            }
        }

        // A Manual control derives its accessory from the offset: offset 0 gives 1, offset 4 gives
        // -3. A powered one uses its declared DccAddress, which may be null. If aspects or
        // addressOffset were never given, Refusal sees the values a new TurnoutSingleDecoder
        // starts with.
        var effectiveAccessory = control.ControlType == TurnoutControlType.Manual
            ? 1 - value.AddressOffset
            : control.DccAddress;
        // Refusal returns a reason code or null; a code is rethrown with the common message
        // suffix.
        var invalidReason = TurnoutSingleDecoder.Refusal(value, effectiveAccessory);
        if (invalidReason is not null)
        {
            throw Invalid(invalidReason);
        }

        return value;
    }

    /// Absent or null restrictions are no restrictions; declared restrictions are validated
    /// for the element type.
    internal static TurnoutRestrictions.Values Restrictions(JsonElement row, string elementType)
    {
        var element = RuntimeDefinitionJson.Field(row, "restrictions");
        if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return TurnoutRestrictions.Values.None;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Turnout restrictions must be an object.");
        }

        // The restrictions object is wrapped in a turnoutBehavior envelope so that
        // TurnoutRestrictions.Read receives the document shape it parses. GetRawText passes the
        // object's JSON through unchanged.
        return TurnoutControlCatalog.Validated(
            TurnoutRestrictions.Read($$$"""{"turnoutBehavior":{"restrictions":{{{element.GetRawText()}}}}}"""),
            elementType);
    }

    /// Absent or null outputs are the standard wiring; a three-way turnout may not declare them.
    internal static TurnoutWiring Wiring(JsonElement row, string elementType)
    {
        var element = RuntimeDefinitionJson.Field(row, "stateOutputs");
        if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return TurnoutWiring.Standard;
        }

        // This check runs only after absent or null outputs have returned, so a three-way is
        // refused for any declared stateOutputs, even well-formed ones.
        if (elementType.Equals("turnout-three-way", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "turnout_state_outputs_invalid: stateOutputs is a two-way turnout's; a three-way carries threeWayWiring.");
        }

        return TurnoutWiring.Read(element);
    }

    /// Validates the restrictions for the element type and reports a failure as invalid data.
    internal static TurnoutRestrictions.Values Validated(TurnoutRestrictions.Values value, string elementType)
    {
        try
        {
            TurnoutRestrictions.Validate(value, elementType);
            return value;
        }
        catch (ArgumentException error)
        {
            // ArgumentException appends " (Parameter 'name')" to Message when ParamName is set.
            // Stripping it leaves only the validator's own text, and the original exception is
            // kept as the inner one.
            var message = error.ParamName is null
                ? error.Message
                : error.Message.Replace($" (Parameter '{error.ParamName}')", string.Empty, StringComparison.Ordinal);
            throw new InvalidDataException(message, error);
        }
    }

    private static int? Address(JsonElement row, string name)
    {
        var element = RuntimeDefinitionJson.Field(row, name);
        if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        // Zero counts as no address, like absent or null: 0 gives null, 12 gives 12, and -1
        // throws.
        var number = RuntimeDefinitionJson.Number(row, name);
        if (number < 0)
        {
            throw new InvalidDataException("Turnout address must not be negative.");
        }

        return number == 0 ? null : number;
    }
}

/// <summary>
/// One controllable leg of a turnout as read from a row. Data keeps the whole source row, and
/// OutputSettings is rebuilt from SendSwitchOff and SwitchTimeMs on every access.
/// </summary>
internal sealed record TurnoutControlDefinition(
    TurnoutIdentity Id,
    TurnoutControlType ControlType,
    TurnoutOwnership Ownership,
    int? DccAddress,
    int? DccAddress2,
    bool? PulseMode,
    int SwitchTimeMs,
    string ElementType,
    JsonElement Data)
{
    /// <summary>
    /// Set by Read from the row's ownershipNeedsReview flag.
    /// </summary>
    internal bool OwnershipNeedsReview { get; init; }

    /// The resolved routing restrictions; absent means none.
    internal TurnoutRestrictions.Values Restrictions { get; init; } = TurnoutRestrictions.Values.None;

    /// The resolved per-command outputs; Standard unless declared otherwise.
    internal TurnoutWiring Wiring { get; init; } = TurnoutWiring.Standard;

    /// The single-decoder three-way's declared facts; absent for any other wiring.
    internal TurnoutSingleDecoder? SingleDecoder { get; init; }

    /// The per-turnout switch-off flag; absent when the row does not declare it.
    internal bool? SendSwitchOff { get; init; }

    /// This turnout's own output settings.
    internal TurnoutOutputSettings OutputSettings =>
        new(this.SendSwitchOff, this.SwitchTimeMs);
}
