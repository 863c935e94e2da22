/*
 * Collects placed control and indicator cells, plus unplaced controls, into one dictionary keyed
 * by id, then applies accessory-address ownership to each record. Panels are visited by index and
 * then by id, and the first record seen for an id wins, so a placed cell always beats an unplaced
 * entry with the same id. The result is sorted by id, and WithControls stores it on a copy of the
 * automation definition.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Builds command-station runtime controls from the placed panel elements and
/// their saved panel behaviour.
/// </summary>
internal static partial class NativePanelControlCatalog
{
    internal const string OnOffSwitchCode = "on-off-switch";
    internal const string ToggleSwitchCode = "toggle-switch";
    internal const string PushButtonCode = "push-button";
    internal const int DefaultPulseMs = 500;
    internal const int MinimumPulseMs = 50;
    internal const int MaximumPulseMs = 60000;
    internal const int MaximumAddress = 2048;
    /// <summary>
    /// Read throws once placed and unplaced controls together exceed this count.
    /// </summary>
    internal const int MaximumControls = 4096;

    internal static readonly ImmutableArray<string> IndicatorCodes =
        ["indicator-red", "indicator-green", "indicator-yellow",
            "indicator-white", "indicator-lunar", "indicator-blue"];

    internal static bool IsControlCode(string code) =>
        code == OnOffSwitchCode
        || code == ToggleSwitchCode
        || code == PushButtonCode;

    internal static bool IsIndicatorCode(string code)
    {
        // A null code is reported as not an indicator instead of failing.
        return code is not null && IndicatorCodes.Contains(code);
    }

    internal static AutomationDefinitions WithControls(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return definition.Automation with { Controls = Read(definition) };
    }

    internal static ImmutableArray<AutomationDefinitions.Control> Read(
        LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        Dictionary<Guid, AutomationDefinitions.Control> byCellId = [];
        foreach (RuntimePanel panel in definition.PanelDocument.Panels
            .OrderBy(row => row.Index)
            .ThenBy(row => row.PanelId))
        {
            foreach (RuntimePanelCell cell in panel.Cells)
            {
                // Empty ids and repeated ids are skipped, so the first cell in panel order keeps
                // the id.
                if (cell.CellId == Guid.Empty || byCellId.ContainsKey(cell.CellId))
                {
                    continue;
                }
                if (IsControlCode(cell.ElementTypeCode))
                {
                    byCellId[cell.CellId] = Control(cell, definition.HardwareBindings);
                }
                else if (IsIndicatorCode(cell.ElementTypeCode))
                {
                    byCellId[cell.CellId] = Indicator(cell, definition.HardwareBindings);
                }
            }
        }
        foreach (AutomationDefinitions.UnplacedControl row in definition.Automation.UnplacedControls)
        {
            // An unplaced control whose id is already used by a placed cell is ignored.
            if (row.Id != Guid.Empty && !byCellId.ContainsKey(row.Id))
            {
                byCellId[row.Id] = Unplaced(row, definition.HardwareBindings);
            }
        }
        if (byCellId.Count > MaximumControls)
        {
            throw new InvalidDataException("panel_control_limit_exceeded");
        }
        // Ownership is built once from the whole definition and shared by every Owned call below.
        AccessoryAddressOwnership ownership =
            AccessoryAddressOwnership.For(definition);

        return
        [
            .. byCellId.Values
                .Select(row => Owned(row, ownership))
                .OrderBy(row => row.Id),
        ];
    }

    /// <summary>
    /// A lamp output owned by a turnout is cleared with the issue lamp_output_turnout_owned. A
    /// control output either gets the turnout identity attached or, when ownership reports an
    /// issue, is replaced by that issue. An output with neither is returned unchanged.
    /// </summary>
    private static AutomationDefinitions.Control Owned(
        AutomationDefinitions.Control row,
        AccessoryAddressOwnership ownership)
    {
        AutomationDefinitions.ControlLamp? authoredLamp = row.Lamp;
        AutomationDefinitions.LampOutput? lampOutput = authoredLamp?.Output;
        if (authoredLamp is not null && lampOutput is not null
            && ownership.LampOwnedByTurnout(lampOutput))
        {
            row = row with
            {
                Lamp = authoredLamp with
                {
                    Output = null,
                    OutputIssue = "lamp_output_turnout_owned",
                },
            };
        }

        AutomationDefinitions.ControlOutput? output = row.Output;
        if (output is null)
        {
            return row;
        }
        (TurnoutIdentity? turnout, string? issue) =
            ownership.ControlTurnout(output);
        return issue is null
            ? turnout is null ? row : row with { Output = output with { Turnout = turnout } }
            : row with { Output = null, OutputIssue = issue };
    }
}
