/*
 * Builds runtime control records from placed switch and button cells, from unplaced controls kept
 * in the automation definition, and from placed indicator lamps. Placed cells read their behaviour
 * from the cell's JSON config through Behavior or Root. Word and Integer read fields tolerantly
 * and yield null for anything missing or of the wrong type. An unwired flag suppresses outputs
 * without raising an issue. State outputs and lamp looks are then layered onto the resolved output
 * through record copies.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Text.Json;
using RenvaTor.Runtime.Core.MicroNodes;

namespace RenvaTor.Runtime.Core;
internal static partial class NativePanelControlCatalog
{
    private static AutomationDefinitions.Control Control(
        RuntimePanelCell cell,
        IReadOnlyList<RuntimeHardwareBinding> bindings)
    {
        JsonElement behavior = Behavior(cell.ConfigJson, out bool isUnwired);
        // Every code other than the on-off and toggle codes becomes a push button; Read only calls
        // this for control codes.
        AutomationDefinitions.ControlKind kind = cell.ElementTypeCode switch
        {
            OnOffSwitchCode => AutomationDefinitions.ControlKind.OnOffSwitch,
            ToggleSwitchCode => AutomationDefinitions.ControlKind.ToggleSwitch,
            _ => AutomationDefinitions.ControlKind.PushButton,
        };
        // Only switches have a normal state, so a push button is never normal-on.
        bool normalOn = kind != AutomationDefinitions.ControlKind.PushButton
            && string.Equals(
                Word(behavior, "normalState"),
                "on",
                StringComparison.OrdinalIgnoreCase);
        // For example pulseMs 10 becomes 50, 90000 becomes 60000, and a missing or non-integer
        // value uses 500.
        int pulseMs = Math.Clamp(
            Integer(behavior, "pulseMs") ?? DefaultPulseMs,
            MinimumPulseMs,
            MaximumPulseMs);
        string name = string.IsNullOrWhiteSpace(cell.Name)
            ? cell.ElementTypeCode
            : cell.Name.Trim();
        (AutomationDefinitions.ControlOutput? output, string? outputIssue) =
            isUnwired
                ? ((AutomationDefinitions.ControlOutput?)null, (string?)null)
                : Output(cell, behavior, bindings);
        // State outputs apply only to a resolved output, and an explicit JSON null counts as
        // absent. An invalid object drops the output and records StateOutputsInvalid.
        if (output != null
            && behavior.ValueKind == JsonValueKind.Object
            && behavior.TryGetProperty(
                "stateOutputs",
                out JsonElement states) && states.ValueKind != JsonValueKind.Null)
        {
            AutomationDefinitions.ControlStateOutputs? positions =
                ReadStateOutputs(states);
            if (positions is null)
            {
                output = null;
                outputIssue = StateOutputsInvalid;
            }
            else
            {
                output = output with
                {
                    OnPosition = positions.On,
                    OffPosition = positions.Off,
                };
            }
        }
        // Control lamps get no fallback address, so a lamp without an output object ends up with
        // no output.
        AutomationDefinitions.ControlLamp? lamp =
            behavior.ValueKind == JsonValueKind.Object
            && behavior.TryGetProperty("lamp", out JsonElement node)
            && node.ValueKind == JsonValueKind.Object
                ? Lamp(node, null)
                : null;
        if (lamp != null)
        {
            // The lit look is derived with Off as the normal state and the lamp's own output
            // aspects.
            lamp = lamp with { Lit = LitOf(AutomationDefinitions.LampState.Off, lamp.Output) };
        }
        (AutomationDefinitions.ControlInput? input, string? inputIssue) = Input(behavior);
        return new AutomationDefinitions.Control(
            cell.CellId,
            name,
            kind,
            normalOn,
            pulseMs,
            output,
            outputIssue)
        { Lamp = lamp, Input = input, InputIssue = inputIssue };
    }

    /// <summary>
    /// Unplaced controls come from typed automation data rather than JSON, so their state outputs
    /// are applied as given and they get no lamp or input. A blank name falls back to the
    /// push-button code for push buttons and to the on-off-switch code for every other kind. No
    /// connection is passed, so only a binding can supply one.
    /// </summary>
    private static AutomationDefinitions.Control Unplaced(
        AutomationDefinitions.UnplacedControl row,
        IReadOnlyList<RuntimeHardwareBinding> bindings)
    {
        int pulseMs = Math.Clamp(
            row.PulseMs ?? DefaultPulseMs,
            MinimumPulseMs,
            MaximumPulseMs);
        string name = string.IsNullOrWhiteSpace(row.Name)
            ? row.Kind == AutomationDefinitions.ControlKind.PushButton
                ? PushButtonCode
                : OnOffSwitchCode
            : row.Name.Trim();
        (AutomationDefinitions.ControlOutput? output, string? outputIssue) =
            row.Unwired
                ? ((AutomationDefinitions.ControlOutput?)null, (string?)null)
                : Output(row.Id, row.DccAddress, null, bindings);
        if (output != null && row.StateOutputs is not null)
        {
            output = output with
            {
                OnPosition = row.StateOutputs.On,
                OffPosition = row.StateOutputs.Off,
            };
        }
        return new AutomationDefinitions.Control(
            row.Id,
            name,
            row.Kind,
            row.Kind != AutomationDefinitions.ControlKind.PushButton && row.NormalOn,
            pulseMs,
            output,
            outputIssue)
        { Unplaced = true };
    }

    /// <summary>
    /// The cell's DccAddress is offered as a fallback lamp address only when it is positive, the
    /// element is not unwired and lampBehavior holds no formerSignal object.
    /// </summary>
    private static AutomationDefinitions.Control Indicator(
        RuntimePanelCell cell,
        IReadOnlyList<RuntimeHardwareBinding> bindings)
    {
        JsonElement root = Root(cell.ConfigJson);
        bool onOffUnwired = root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("unwired", out JsonElement unwired)
            && unwired.ValueKind == JsonValueKind.True;
        JsonElement behavior = root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("lampBehavior", out JsonElement node)
            && node.ValueKind == JsonValueKind.Object
                ? node : default;
        bool formerSignal = behavior.ValueKind == JsonValueKind.Object
            && behavior.TryGetProperty("formerSignal", out JsonElement former)
            && former.ValueKind == JsonValueKind.Object;
        int? fallback = !onOffUnwired && !formerSignal && cell.DccAddress > 0
            ? cell.DccAddress : null;
        AutomationDefinitions.ControlLamp lamp = Lamp(behavior, fallback);
        (MicroNodeOutputTarget? microNode, string? issue) =
            MicroNodeOutput(cell.CellId, bindings);
        // A micro-node issue or target overrides whatever Lamp built, including an authored signal
        // head.
        if (issue != null)
        {
            lamp = lamp with { Output = null, OutputIssue = issue };
        }
        else if (microNode != null)
        {
            lamp = lamp with
            {
                Output = new AutomationDefinitions.LampOutput(
                    AutomationDefinitions.LampOutputKind.Accessory,
                    microNode.Input.ConnectionId,
                    null,
                    ImmutableArray<AutomationDefinitions.LampAspect>.Empty)
                {
                    MicroNode = microNode,
                },
                OutputIssue = null,
            };
        }
        // Unwired is applied last, so it clears even a micro-node output and any issue.
        if (onOffUnwired)
        {
            lamp = lamp with { Output = null, OutputIssue = null };
        }

        // A missing or unparseable normalState means Off, and its Lit value also becomes the
        // control's normal-on flag.
        AutomationDefinitions.LampState normal =
            ParseLamp(Word(behavior, "normalState")) is { } stored
                ? stored
                : AutomationDefinitions.LampState.Off;
        lamp = lamp with { Lit = LitOf(normal, lamp.Output) };
        string name = string.IsNullOrWhiteSpace(cell.Name)
            ? cell.ElementTypeCode : cell.Name.Trim();
        // Indicators never have a control output and always use the default pulse.
        return new AutomationDefinitions.Control(
            cell.CellId,
            name,
            AutomationDefinitions.ControlKind.Indicator,
            normal.Lit,
            DefaultPulseMs,
            null,
            null)
        { Lamp = lamp, Normal = normal };
    }

    /// <summary>
    /// Reads unwired from the config root, so the flag is seen even when controlBehavior is
    /// missing. Blank or unparseable config gives a default element with unwired false.
    /// </summary>
    private static JsonElement Behavior(string? configJson, out bool unwired)
    {
        unwired = false;
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return default;
        }
        try
        {
            JsonElement root = RuntimeDefinitionJson.Parse(
                System.Text.Encoding.UTF8.GetBytes(configJson));
            if (root.ValueKind != JsonValueKind.Object)
            {
                return default;
            }
            unwired = root.TryGetProperty("unwired", out JsonElement value)
                && value.ValueKind == JsonValueKind.True;
            return root.TryGetProperty("controlBehavior", out JsonElement node)
                && node.ValueKind == JsonValueKind.Object
                    ? node : default;
        }
        catch (Exception exception)
            when (exception is InvalidDataException or JsonException or FormatException)
        {
            return default;
        }
    }

    /// <summary>
    /// Yields the trimmed string, or null when the property is missing or not a string;
    /// whitespace-only text becomes empty, not null.
    /// </summary>
    private static string? Word(JsonElement behavior, string name)
        => behavior.ValueKind == JsonValueKind.Object
                && behavior.TryGetProperty(name, out JsonElement value)
                && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim()
            : null;

    /// <summary>
    /// Accepts a JSON number that fits in an int, or a string parsed with the invariant culture.
    /// For example 12 or "12" give 12, while 12.5 or "abc" give null.
    /// </summary>
    private static int? Integer(JsonElement behavior, string name)
    {
        if (behavior.ValueKind != JsonValueKind.Object
            || !behavior.TryGetProperty(name, out JsonElement value))
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out int number))
        {
            return number;
        }
        return value.ValueKind == JsonValueKind.String
            && int.TryParse(
                value.GetString(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out number) ? number : null;
    }
}
