/*
 * Turns the JSON behaviour of a panel element into its output, lamp and input definitions, and
 * decides which hardware binding drives a control. The lamp, input and output readers return a
 * built value or an issue code, never both. A missing section yields neither, so an absent setting
 * is not treated as an error. Output resolution looks at plain numeric bindings and micro-node
 * bindings together, so a control linked both ways is reported as ambiguous. Any hardware binding
 * wins over the address typed into the behaviour.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.MicroNodes;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal static partial class NativePanelControlCatalog
{
    /// <summary>
    /// Issue codes are stored on the control or lamp instead of being thrown, so a bad element
    /// still produces a record.
    /// </summary>
    internal const string OutputBindingAmbiguous = "control_output_binding_ambiguous";
    internal const string OutputAddressInvalid = "control_output_address_invalid";
    internal const string LampOutputKindInvalid = "control_lamp_output_kind_invalid";
    internal const string LampOutputAddressInvalid = "control_lamp_output_address_invalid";
    internal const string LampOutputAspectsMissing = "control_lamp_output_aspects_missing";
    internal const string LampOutputAspectInvalid = "control_lamp_output_aspect_invalid";
    internal const string InputAddressInvalid = "control_input_address_invalid";
    internal const string StateOutputsInvalid = "control_state_outputs_invalid";
    /// <summary>
    /// Input addresses may use the whole 1..65535 range, while output and lamp addresses stop at
    /// MaximumAddress (2048).
    /// </summary>
    internal const int MaximumInputAddress = 65535;
    /// <summary>
    /// These caps limit the aspects of a signal head and the writes in each aspect. An empty array,
    /// or one over its cap, rejects the whole lamp output.
    /// </summary>
    internal const int MaximumLampAspects = 64;
    internal const int MaximumLampWrites = 8;

    /// <summary>
    /// Builds a lamp definition. flashWhenLit counts only when it is the JSON literal true, and it
    /// is kept even when the output is rejected.
    /// </summary>
    private static AutomationDefinitions.ControlLamp Lamp(
        JsonElement node,
        int? fallbackAddress)
    {
        bool flash = node.ValueKind == JsonValueKind.Object
            && node.TryGetProperty("flashWhenLit", out JsonElement flashValue)
            && flashValue.ValueKind == JsonValueKind.True;
        if (node.ValueKind != JsonValueKind.Object
            || !node.TryGetProperty("output", out JsonElement output)
            || output.ValueKind != JsonValueKind.Object)
        {
            // Fallback path: 12 gives an Accessory output at 12 with no connection. 0 or 3000
            // gives LampOutputAddressInvalid. No fallback gives a lamp with neither output nor
            // issue.
            if (fallbackAddress is not int legacy)
            {
                return new(flash, null, null);
            }
            return legacy is < 1 or > MaximumAddress
                ? new(flash, null, LampOutputAddressInvalid)
                : new(flash, new(
                    AutomationDefinitions.LampOutputKind.Accessory,
                    null,
                    legacy,
                    ImmutableArray<AutomationDefinitions.LampAspect>.Empty), null);
        }
        string? connectionText = Word(output, "connectionId");
        // Guid.Empty, or text that is not a GUID, leaves the connection unset and does not raise
        // an issue.
        Guid? connection = connectionText is not null
            && Guid.TryParse(connectionText, out Guid connectionId)
            && connectionId != Guid.Empty ? connectionId : null;
        string? kind = Word(output, "kind");
        if (string.Equals(kind, "accessory", StringComparison.OrdinalIgnoreCase))
        {
            int? address = Integer(output, "dccAddress");
            // A missing dccAddress is null, and null matches "not >= 1". It therefore reports the
            // same issue as 0 or 2049.
            return address is not >= 1 or > MaximumAddress
                ? new(flash, null, LampOutputAddressInvalid)
                : new(flash, new(
                    AutomationDefinitions.LampOutputKind.Accessory,
                    connection,
                    address.Value,
                    ImmutableArray<AutomationDefinitions.LampAspect>.Empty), null);
        }
        // Any other kind is rejected, including a missing one; only accessory and signalHead are
        // accepted, ignoring case.
        if (!string.Equals(kind, "signalHead", StringComparison.OrdinalIgnoreCase))
        {
            return new(flash, null, LampOutputKindInvalid);
        }
        // The aspects array must hold 1 to 64 entries.
        if (!output.TryGetProperty("aspects", out JsonElement authored) || authored.ValueKind != JsonValueKind.Array
            || authored.GetArrayLength() is > MaximumLampAspects or 0)
        {
            return new(flash, null, LampOutputAspectsMissing);
        }
        ImmutableArray<AutomationDefinitions.LampAspect>.Builder aspects =
            ImmutableArray.CreateBuilder<AutomationDefinitions.LampAspect>();
        foreach (JsonElement row in authored.EnumerateArray())
        {
            string? name = row.ValueKind == JsonValueKind.Object ? Word(row, "name") : null;
            string? lampWord = row.ValueKind == JsonValueKind.Object ? Word(row, "lamp") : null;
            // The lamp word is optional per aspect, but one that is present and fails to parse
            // makes the aspect invalid rather than being ignored.
            AutomationDefinitions.LampState? lamp = lampWord is null ? null : ParseLamp(lampWord);
            // Each aspect needs a non-empty name and 1 to 8 writes. The first bad aspect drops the
            // whole signal-head output, not just that row.
            if (string.IsNullOrEmpty(name)
                || (lampWord is not null && lamp is null)
                || !row.TryGetProperty("writes", out JsonElement writes) || writes.ValueKind != JsonValueKind.Array
                || writes.GetArrayLength() is > MaximumLampWrites or 0)
            {
                return new(flash, null, LampOutputAspectInvalid);
            }
            ImmutableArray<AutomationDefinitions.LampWrite>.Builder one =
                ImmutableArray.CreateBuilder<AutomationDefinitions.LampWrite>();
            foreach (JsonElement write in writes.EnumerateArray())
            {
                // Every write needs an address from 1 to 2048 and a boolean thrown. Integer also
                // accepts numeric strings here. A bad thrown value reports the address issue too.
                if (write.ValueKind != JsonValueKind.Object
                    || Integer(write, "address") is not int numberAddress
                    || numberAddress is < 1 or > MaximumAddress
                    || !write.TryGetProperty("thrown", out JsonElement thrown)
                    || thrown.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    return new(flash, null, LampOutputAddressInvalid);
                }
                one.Add(new(numberAddress, thrown.ValueKind == JsonValueKind.True));
            }
            aspects.Add(new(name, lamp, one.ToImmutable()));
        }
        // A signal head has no single address; its addresses live in the writes of each aspect.
        return new(flash, new(AutomationDefinitions.LampOutputKind.SignalHead, connection, null, aspects.ToImmutable()), null);
    }

    /// <summary>
    /// Reads the optional input section. If it is absent the result is (null, null). A missing
    /// address, or one outside 1..65535, gives InputAddressInvalid. The connection follows the same
    /// GUID rule as outputs.
    /// </summary>
    private static (AutomationDefinitions.ControlInput? Authored, string? Issue) Input(
        JsonElement behavior)
    {
        if (behavior.ValueKind != JsonValueKind.Object
            || !behavior.TryGetProperty("input", out JsonElement input)
            || input.ValueKind != JsonValueKind.Object)
        {
            return (null, null);
        }
        if (Integer(input, "address") is not int address
            || address is < 1 or > MaximumInputAddress)
        {
            return (null, InputAddressInvalid);
        }
        string? connectionText = Word(input, "connectionId");
        Guid? connection = connectionText is not null
            && Guid.TryParse(connectionText, out Guid connectionId)
            && connectionId != Guid.Empty ? connectionId : null;
        return (new(connection, address), null);
    }

    internal static AutomationDefinitions.LampState? ParseLamp(string? word)
        => AutomationDefinitions.LampState.Parse(word);

    /// <summary>
    /// Picks the lit look. A normal state that is lit with a colour keeps that colour. Otherwise
    /// the first aspect whose lamp is lit and coloured supplies the colour; aspects without a lamp
    /// fail the pattern and are skipped. Otherwise the result is LampState.On. The first two
    /// branches build a lit state whose third argument is false.
    /// </summary>
    private static AutomationDefinitions.LampState LitOf(
        AutomationDefinitions.LampState normal,
        AutomationDefinitions.LampOutput? output)
        => normal.Lit && normal.Colour is not null
            ? new AutomationDefinitions.LampState(true, normal.Colour, false)
            : output?.Aspects.Select(row => row.Lamp)
                .FirstOrDefault(row => row is { Lit: true, Colour: not null }) is { Colour: not null } aspect
                ? new AutomationDefinitions.LampState(true, aspect.Colour, false)
                : AutomationDefinitions.LampState.On;

    /// <summary>
    /// Blank text or a parse failure gives a default element whose ValueKind is Undefined, and
    /// Word, Integer and Lamp treat that as absent. Exceptions of other types still propagate.
    /// </summary>
    private static JsonElement Root(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return default;
        }
        try { return RuntimeDefinitionJson.Parse(System.Text.Encoding.UTF8.GetBytes(configJson)); }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or FormatException)
        {
            return default;
        }
    }

    /// <summary>
    /// The authored address comes from dccAddress in the behaviour, or from the cell's DccAddress
    /// when that is positive. With neither, for example a cell address of 0, it stays null.
    /// </summary>
    private static (AutomationDefinitions.ControlOutput? Output, string? Issue) Output(
        RuntimePanelCell cell, JsonElement behavior, IReadOnlyList<RuntimeHardwareBinding> bindings)
    {
        string? connectionText = Word(behavior, "connectionId");
        Guid? connection = connectionText is not null
            && Guid.TryParse(connectionText, out Guid connectionId)
            && connectionId != Guid.Empty ? connectionId : null;
        return Output(cell.CellId, Integer(behavior, "dccAddress") ?? (cell.DccAddress > 0 ? cell.DccAddress : null), connection, bindings);
    }

    /// <summary>
    /// Plain bindings are those without a symbolic address and not of Microcontroller kind that
    /// target a turnout, accessory or light. Micro-node bindings come from MicroNodeOutput.
    /// </summary>
    private static (AutomationDefinitions.ControlOutput? Output, string? Issue) Output(
        Guid controlId, int? authored, Guid? connection,
        IReadOnlyList<RuntimeHardwareBinding> bindings)
    {
        RuntimeHardwareBinding[] linked = [.. bindings.Where(row
            => row.TargetId == controlId
                && row.SymbolicAddress is null
                && row.Input.Protocol is not null
                && row.Input.CatalogKey is not null
                && row.AddressKind != "Microcontroller"
                && row.Target is RuntimeHardwareTarget.Turnout or
                    RuntimeHardwareTarget.Accessory or RuntimeHardwareTarget.Light)];
        (RenvaTor.Runtime.Core.MicroNodes.MicroNodeOutputTarget? microNode, string? microIssue)
            = MicroNodeOutput(controlId, bindings);
        // Two plain bindings, or one plain binding together with a micro-node target, are
        // ambiguous, and no output is produced.
        if (linked.Length > 1 || (linked.Length == 1 && microNode is not null))
        {
            return (null, OutputBindingAmbiguous);
        }
        if (microIssue is not null)
        {
            return (null, microIssue);
        }
        if (microNode is not null)
        {
            // A micro-node output carries address 0 and keeps its target in MicroNode. Its
            // connection comes from the binding's input, not from the behaviour.
            return (new AutomationDefinitions.ControlOutput(
                    microNode.Input.ConnectionId, 0)
                { MicroNode = microNode }, null);
        }
        if (linked.Length == 1)
        {
            // A plain binding overrides both the authored address and the authored connection, but
            // its address must still lie in 1..2048.
            int bound = linked[0].NumericAddress.Value;
            return bound is < 1 or > MaximumAddress
                ? (null, OutputAddressInvalid)
                : (new AutomationDefinitions.ControlOutput(linked[0].Input.ConnectionId, bound), null);
        }
        // With no binding and no authored address the control has no output and no issue.
        if (authored is not int value)
        {
            return (null, null);
        }
        return value is < 1 or > MaximumAddress
            ? (null, OutputAddressInvalid)
            : (new AutomationDefinitions.ControlOutput(connection, value), null);
    }

    /// <summary>
    /// Looks at Custom-kind bindings that have a symbolic address and target a light or accessory.
    /// None gives (null, null), one gives a target built from its input and symbolic address, and
    /// more than one is ambiguous.
    /// </summary>
    private static (
        RenvaTor.Runtime.Core.MicroNodes.MicroNodeOutputTarget? Node,
        string? Issue) MicroNodeOutput(
        Guid elementId,
        IReadOnlyList<RuntimeHardwareBinding> bindings)
    {
        RuntimeHardwareBinding[] linked = [.. bindings.Where(row
            => row.TargetId == elementId
                && row.SymbolicAddress is not null
                && row.Input.Protocol is not null
                && row.AddressKind == "Custom"
                && row.Target is RuntimeHardwareTarget.Light
                    or RuntimeHardwareTarget.Accessory)];
        return linked.Length switch
        {
            0 => (null, null),
            1 => (new(linked[0].Input, linked[0].SymbolicAddress!), null),
            _ => (null, OutputBindingAmbiguous),
        };
    }

    /// <summary>
    /// Maps on/off entries to turnout positions, ignoring case: "thrown" becomes Reverse, "closed"
    /// becomes Normal and JSON null leaves the entry unset. Any other value, any other property
    /// name, or a non-object returns null, which Control treats as invalid. For example
    /// {"on":"thrown","off":null} gives (Reverse, null), {} gives (null, null), and a repeated name
    /// keeps its last value.
    /// </summary>
    internal static AutomationDefinitions.ControlStateOutputs? ReadStateOutputs(
        JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object) return null;
        TurnoutPosition? on = null;
        TurnoutPosition? off = null;
        foreach (JsonProperty property in node.EnumerateObject())
        {
            TurnoutPosition? value = property.Value.ValueKind switch
            {
                JsonValueKind.String when string.Equals(
                    property.Value.GetString(), "thrown",
                    StringComparison.OrdinalIgnoreCase) => TurnoutPosition.Reverse,
                JsonValueKind.String when string.Equals(
                    property.Value.GetString(), "closed",
                    StringComparison.OrdinalIgnoreCase) => TurnoutPosition.Normal,
                JsonValueKind.String => TurnoutPosition.Unknown,
                JsonValueKind.Null => null,
                _ => TurnoutPosition.Unknown,
            };
            // Unknown only marks bad input here and is never returned.
            if (value == TurnoutPosition.Unknown) return null;
            if (string.Equals(property.Name, "on", StringComparison.OrdinalIgnoreCase)) on = value;
            else if (string.Equals(property.Name, "off", StringComparison.OrdinalIgnoreCase)) off = value;
            else return null;
        }
        return new AutomationDefinitions.ControlStateOutputs(on, off);
    }
}
