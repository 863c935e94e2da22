/*
 * Converts between panel control input, shared rule actions and the automation state runtime, in
 * both directions. Change, InputClick and LampChange turn a rule action, a click or an aspect word
 * into a control change or lamp value, or into a refusal code. AddFacts, Occurrences and
 * Observations read a runtime snapshot against the control definitions for rules, subscribers and
 * the panel view. Overlay, OverlayLamps and Merge move state between live snapshots and saved rows
 * keyed by the canonical string form of a control id. Push buttons are never restored from or
 * written to saved rows, so only switch positions and lamps persist.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Applies a local panel event to the same controls graph a schedule uses.
/// </summary>
internal static class NativePanelControlState
{
    internal const int MaximumPendingChanges = 4_096;
    internal const string QueueFull = "automation_control_queue_full";
    internal const string ReleasePushButton = "ReleasePushButton";
    /// <summary>
    /// Observations cut longer names to this many characters, so a 300-character name is reported
    /// as its first 256.
    /// </summary>
    internal const int MaximumNameLength = 256;

    /// <summary>
    /// Matching ignores case, so "releasepushbutton" is also a release.
    /// </summary>
    internal static bool IsReleasePushButton(string action) =>
        action.Equals(ReleasePushButton, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Release is recognised here as well as in the shared grammar, and Change maps it to
    /// ControlChange.Release.
    /// </summary>
    internal static bool IsControlAction(string action) =>
        NativeAutomationRuleAction.IsControlAction(action) || IsReleasePushButton(action);

    /// <summary>
    /// Writes one fact per defined control and overwrites any fact already stored under that id. A
    /// control absent from the snapshot is reported as off with a null lamp.
    /// </summary>
    internal static void AddFacts(OrganizationSimulationAutomationFacts facts,
        AutomationDefinitions definitions, AutomationStateRuntime.Snapshot snapshot)
    {
        foreach (var control in definitions.Controls)
        {
            var state = snapshot.Controls.GetValueOrDefault(control.Id);
            facts.Controls[control.Id] = new OrganizationSimulationAutomationControlFact(
                control.Kind, control.Name, state?.IsOn ?? false)
            {
                Lamp = state is null ? null : LampWord(AutomationStateRuntime.EffectiveLamp(control, state))
            };
        }
    }

    /// <summary>Maps the shared grammar's target-neutral Br action.</summary>
    internal static AutomationStateRuntime.ControlChange? Change(NativeAutomationRuleAction action)
    {
        // A press from a rule becomes PressAndHold, so the button stays down until a later Release
        // action.
        if (NativeAutomationRuleAction.IsPressPushButton(action.ActionType))
        {
            return AutomationStateRuntime.ControlChange.PressAndHold;
        }
        if (IsReleasePushButton(action.ActionType))
        {
            return AutomationStateRuntime.ControlChange.Release;
        }
        if (!NativeAutomationRuleAction.IsSetSwitch(action.ActionType))
        {
            return null;
        }
        // These words match case-sensitively, so "on" yields null, as does any unrecognised action
        // type.
        return action.SwitchState switch
        {
            "On" => AutomationStateRuntime.ControlChange.On,
            "Off" => AutomationStateRuntime.ControlChange.Off,
            "Toggle" => AutomationStateRuntime.ControlChange.Toggle,
            _ => null
        };
    }

    /// <summary>
    /// Direct physical input: a switch toggles, a push button is pressed.
    /// </summary>
    internal static AutomationStateRuntime.ControlChange? InputClick(AutomationDefinitions.Control definition) =>
        definition.Kind switch
        {
            AutomationDefinitions.ControlKind.OnOffSwitch or AutomationDefinitions.ControlKind.ToggleSwitch
                => AutomationStateRuntime.ControlChange.Toggle,
            AutomationDefinitions.ControlKind.PushButton => AutomationStateRuntime.ControlChange.Press,
            _ => null
        };

    /// <summary>
    /// Unlike the rule action, "Press" here maps to a plain Press rather than PressAndHold.
    /// </summary>
    internal static AutomationStateRuntime.ControlChange? Change(string position) =>
        position switch
        {
            "On" => AutomationStateRuntime.ControlChange.On,
            "Off" => AutomationStateRuntime.ControlChange.Off,
            "Press" => AutomationStateRuntime.ControlChange.Press,
            _ => null
        };

    /// <summary>
    /// Occurrences for the subscribed controls a change touched.
    /// </summary>
    internal static IEnumerable<NativeAutomationControlOccurrence> Occurrences(
        AutomationStateRuntime.PreparedChange change,
        AutomationDefinitions definitions,
        IReadOnlySet<Guid> subscribed,
        string source,
        DateTimeOffset changedAtUtc)
    {
        foreach (var edge in change.Edges)
        {
            // Only control-state edges with an object id that is subscribed and present in the
            // snapshot count. Each such edge yields its own occurrence.
            if (edge.Kind != AutomationStateRuntime.EdgeKind.ControlState
                || edge.ObjectId is not { } id
                || !subscribed.Contains(id)
                || !change.Snapshot.Controls.TryGetValue(id, out var state))
            {
                continue;
            }
            // A touched id with no matching definition is skipped without an occurrence.
            var definition = definitions.Controls.FirstOrDefault(row => row.Id == id);
            if (definition is not null)
            {
                yield return new NativeAutomationControlOccurrence(
                    id, definition.Kind, state.IsOn, state.Changes, source, changedAtUtc);
            }
        }
    }

    /// <summary>
    /// Rows are ordered by id, so the list keeps the same order between snapshots. Controls missing
    /// from the snapshot read as off with no lamp.
    /// </summary>
    internal static ImmutableArray<PanelControlObservation> Observations(
        AutomationDefinitions definitions,
        AutomationStateRuntime.Snapshot snapshot) =>
        definitions.Controls.OrderBy(item => item.Id).Select(item =>
        {
            var state = snapshot.Controls.GetValueOrDefault(item.Id);
            return new PanelControlObservation(
                item.Id,
                item.Name.Length > MaximumNameLength
                    ? item.Name[..MaximumNameLength] : item.Name,
                NativeAutomationControlOccurrence.KindWord(item.Kind),
                state?.IsOn ?? false,
                item.Output is not null,
                item.OutputIssue)
            {
                Lamp = state is null ? null : LampWord(AutomationStateRuntime.EffectiveLamp(item, state)),
                LampIssue = item.Lamp?.OutputIssue,
                InputIssue = item.InputIssue,
                IsUnplaced = item.Unplaced
            };
        }).ToImmutableArray();

    /// <summary>
    /// A missing lamp gives null here, whereas SavedLamp gives the empty word.
    /// </summary>
    internal static string? LampWord(AutomationDefinitions.LampState? lamp) => lamp?.Display;

    /// <summary>
    /// What one saved row carries for its lamp. A never-set lamp is the empty word.
    /// </summary>
    private static string SavedLamp(AutomationDefinitions.LampState? lamp) =>
        lamp?.Word ?? "";

    /// <summary>
    /// What a Br action asks of a lamp: the value to set, or the reason it is refused.
    /// </summary>
    internal static (AutomationDefinitions.LampState? Lamp, bool Calculated, string? Refusal)
        LampChange(AutomationDefinitions.Control definition, string word)
    {
        // Checks run in order: no lamp, then an invalid word, then a calculated aspect, then a
        // named aspect, then a raw lamp value. Only a calculated aspect returns Calculated true,
        // with a null lamp.
        if (definition.Lamp is not { } lamp)
        {
            return (null, false, "automation_control_has_no_lamp");
        }
        if (!NativeAutomationRuleAction.IsAspectWord(word))
        {
            return (null, false, "automation_signal_aspect_invalid");
        }
        if (NativeAutomationRuleAction.IsCalculatedAspect(word))
        {
            // A calculated aspect leaves the lamp unchanged.
            return (null, true, null);
        }
        // An aspect named on the lamp's output takes precedence, matched ignoring case. If that
        // aspect has no lamp, the word is refused and is not tried as a raw lamp value.
        if (lamp.Output?.Aspects.FirstOrDefault(row =>
                row.Name.Equals(word, StringComparison.OrdinalIgnoreCase)) is { } named)
        {
            return named.Lamp is { } shown
                ? (shown.In(lamp.Lit), false, null)
                : (null, false, "automation_signal_aspect_unknown");
        }
        return NativePanelControlCatalog.ParseLamp(word) is { } given
            ? (given.In(lamp.Lit), false, null)
            : (null, false, "automation_signal_aspect_unknown");
    }

    internal static ImmutableDictionary<Guid, bool> Overlay(
        ImmutableDictionary<Guid, bool> seed,
        ImmutableArray<SavedControlState> saved,
        AutomationDefinitions definitions)
    {
        // A default or empty array returns the seed itself.
        if (saved.IsDefaultOrEmpty)
        {
            return seed;
        }
        // ToDictionary throws if two saved rows carry the same control id.
        var rows = saved.ToDictionary(row => row.ControlId, StringComparer.Ordinal);
        var builder = seed.ToBuilder();
        foreach (var control in definitions.Controls)
        {
            // Saved rows are looked up by the canonical form of the id. Rows for unknown controls
            // are ignored, and seed values stay for controls that have no row.
            if (control.Kind != AutomationDefinitions.ControlKind.PushButton
                && rows.TryGetValue(AutomationPortableIdentity.Canonical(control.Id), out var row))
            {
                builder[control.Id] = row.IsOn;
            }
        }
        return builder.ToImmutable();
    }

    /// <summary>What the saved step left each lamp showing, for the controls that kept a lamp.</summary>
    internal static ImmutableDictionary<Guid, AutomationDefinitions.LampState> OverlayLamps(
        ImmutableArray<SavedControlState> saved,
        AutomationDefinitions definitions)
    {
        if (saved.IsDefaultOrEmpty)
        {
            return ImmutableDictionary<Guid, AutomationDefinitions.LampState>.Empty;
        }
        var rows = saved.ToDictionary(row => row.ControlId, StringComparer.Ordinal);
        var builder = ImmutableDictionary.CreateBuilder<Guid, AutomationDefinitions.LampState>();
        foreach (var control in definitions.Controls)
        {
            // A control gets an entry only if it still has a lamp and its row's word parses.
            // Otherwise it is left out of the result.
            if (control.Lamp is not null
                && control.Kind != AutomationDefinitions.ControlKind.PushButton
                && rows.TryGetValue(AutomationPortableIdentity.Canonical(control.Id), out var row)
                && NativePanelControlCatalog.ParseLamp(row.Lamp) is { } lamp)
            {
                builder[control.Id] = lamp;
            }
        }
        return builder.ToImmutable();
    }

    /// <summary>Returns the saved rows updated from live state, plus rows for live controls not yet saved.</summary>
    internal static ImmutableArray<SavedControlState> Merge(
        ImmutableArray<SavedControlState> rows,
        ImmutableDictionary<Guid, AutomationStateRuntime.ControlState> live,
        AutomationDefinitions definitions)
    {
        // Live values are keyed the same canonical way as saved rows, so the two sets can be
        // matched. A control without a lamp stores the empty word.
        var remaining = definitions.Controls
            .Where(item => item.Kind != AutomationDefinitions.ControlKind.PushButton
                && live.ContainsKey(item.Id))
            .ToDictionary(item => AutomationPortableIdentity.Canonical(item.Id),
                item => (On: live[item.Id].IsOn,
                    Lamp: item.Lamp is null ? "" : SavedLamp(live[item.Id].Lamp)),
                StringComparer.Ordinal);
        var builder = ImmutableArray.CreateBuilder<SavedControlState>();
        // A default array is treated as empty instead of throwing.
        foreach (var row in rows.IsDefault ? [] : rows)
        {
            // Remove both fetches the live value and claims it, so a matched row keeps its
            // position with updated values. Rows with no live match, including stale ids, pass
            // through unchanged.
            builder.Add(remaining.Remove(row.ControlId, out var current)
                ? row with { IsOn = current.On, Lamp = current.Lamp }
                : row);
        }
        // Live controls that had no saved row are appended in ordinal key order, which gives a
        // stable output.
        foreach (var pair in remaining.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            builder.Add(new SavedControlState(pair.Key, pair.Value.On) { Lamp = pair.Value.Lamp });
        }
        return builder.ToImmutable();
    }
}
