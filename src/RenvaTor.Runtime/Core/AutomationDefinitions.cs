using System.Collections.Immutable;

using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.MicroNodes;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

// The layout's automation objects as loaded: counters, flagmen and control panels (wired and
// unplaced), with whether the objects and the clock were present and the clock's starting
// ratio. Absent objects resolve to nothing (see Absent); individually defective items are
// skipped, counted in SkippedCount and named in Diagnostics without spoiling the rest.
internal sealed record AutomationDefinitions(AutomationDefinitions.Presence ObjectsPresence, AutomationDefinitions.Presence ClockPresence, float InitialClockRatio,
    ImmutableArray<AutomationDefinitions.Counter> Counters, ImmutableArray<AutomationDefinitions.Flagman> Flagmen, int SkippedCount,
    ImmutableArray<string> Diagnostics)
{
    /// <summary>
    /// Defaults to empty rather than a default array, so Absent and positional construction can be
    /// enumerated without a throw.
    /// </summary>
    internal ImmutableArray<Control> Controls { get; init; } = ImmutableArray<Control>.Empty;

    /// <summary>
    /// Defaults to empty for the same reason as Controls.
    /// </summary>
    internal ImmutableArray<UnplacedControl> UnplacedControls { get; init; } = ImmutableArray<UnplacedControl>.Empty;

    /// <summary>
    /// Null when no starting minute was given.
    /// </summary>
    internal int? InitialClockStartMinute { get; init; }

    /// <summary>
    /// One shared instance with both presences Absent, no counters or flagmen, and nothing skipped.
    /// The immutable members make sharing it harmless.
    /// </summary>
    internal static AutomationDefinitions Absent { get; } = new(Presence.Absent, Presence.Absent, 4f,
        ImmutableArray<Counter>.Empty, ImmutableArray<Flagman>.Empty, 0, ImmutableArray<string>.Empty);

    // A lamp as the panel control observation words it: lit, or an aspect (colour, and whether
    // it flashes).
    internal readonly record struct LampState(bool Lit, string? Colour, bool Flash)
    {
        internal static LampState Off => new(false, null, false);
        internal static LampState On => new(true, null, false);
        /// <summary>
        /// Accessory outputs produce no writes for a lit, flashing state; only a signal-head aspect
        /// can show it.
        /// </summary>
        internal static LampState Flashing => new(true, null, true);

        // The word the panel observation and the reports speak: on/off from the light; from an
        // aspect its colour (red/yellow/green), "flashing <colour>", or a bare flash when the
        // head shows no luminaire colour.
        internal string Word => !Lit ? "off" : Colour is null ? (Flash ? "flash" : "on") : Flash ? "flashing " + Colour : Colour;

        // The same state in the shared panel lamp words.
        internal string Display => PanelControlObservation.LampWord(Lit, Colour, Flash);

        internal static LampState? Parse(string? word)
        {
            // A word that does not parse gives null. Flash is kept only while lit, so an unlit
            // word that carries a flash still equals Off.
            return PanelControlObservation.TryParseLamp(word, out var lit, out var colour, out var flash)
                ? new LampState(lit, colour, lit && flash)
                : null;
        }

        // This state as the given lamp colours it: a lit, colourless state takes its colour;
        // off and coloured states are their own reading.
        internal LampState In(LampState lit) => Lit && Colour is null ? this with { Colour = lit.Colour } : this;
    }

    // One accessory write: its address and whether it is thrown.
    internal readonly record struct LampWrite(int Address, bool Thrown);

    // A named aspect, the lamp state it shows, and the writes that set it.
    internal sealed record LampAspect(string Name, LampState? Lamp, ImmutableArray<LampWrite> Writes);

    // A lamp's output: a single accessory, or a signal head's aspects with their writes, plus
    // an optional MicroNode-bound output.
    internal sealed record LampOutput(LampOutputKind Kind, Guid? ConnectionId, int? Address, ImmutableArray<LampAspect> Aspects)
    {
        /// <summary>
        /// This lets an accessory with no address still yield a write, whose address then comes out
        /// as 0.
        /// </summary>
        internal MicroNodeOutputTarget? MicroNode { get; init; }

        // The writes that show `lamp` on this output: an accessory switches on or off (nothing
        // while flashing, or when it has neither an address nor a node target); a signal head
        // uses the stored writes of the aspect whose lamp matches under `lit`'s colour.
        internal ImmutableArray<LampWrite>? Writes(LampState lamp, LampState lit) => Kind switch
        {
            LampOutputKind.Accessory when Address is null && MicroNode is null => null,
            LampOutputKind.Accessory when lamp.Lit && lamp.Flash => null,
            LampOutputKind.Accessory => ImmutableArray.Create(new LampWrite(Address.GetValueOrDefault(), lamp.Lit)),
            LampOutputKind.SignalHead => Aspects.FirstOrDefault(aspect => aspect.Lamp is { } on && on.In(lit) == lamp.In(lit))?.Writes,
            _ => null,
        };
    }

    // A control panel's lamp: its flash flag, its resolved output, and — when the raw
    // reference did not resolve — the diagnostic for the per-control issue.
    internal sealed record ControlLamp(bool FlashWhenLit, LampOutput? Output, string? OutputIssue)
    {
        /// <summary>
        /// The default is lit and colourless, so In leaves colourless states as they are and
        /// signal-head aspects match on light and flash alone. A coloured Lit makes an aspect
        /// stored as plain On match that colour, and colour text must then be equal exactly.
        /// </summary>
        internal LampState Lit { get; init; } = LampState.On;
    }

    // A control's switch-input wiring: its raw connection and address.
    internal sealed record ControlInput(Guid? ConnectionId, int Address);

    // A control placed on no panel: kept only to spell it.
    internal sealed record UnplacedControl(Guid Id, string Name, ControlKind Kind, bool NormalOn, int? PulseMs, int? DccAddress, bool Unwired)
    {
        internal ControlStateOutputs? StateOutputs { get; init; }
    }

    /// <summary>
    /// The positions a control's on and off states drive. Either may be null.
    /// </summary>
    internal sealed record ControlStateOutputs(TurnoutPosition? On, TurnoutPosition? Off);

    // A control panel's control with its output and, when the output did not resolve, the issue.
    internal sealed record Control(Guid Id, string Name, ControlKind Kind, bool NormalOn, int PulseMs, ControlOutput? Output, string? OutputIssue)
    {
        internal ControlLamp? Lamp { get; init; }

        internal LampState? Normal { get; init; }

        // The switch-input binding the editor stamped (a member with none names none).
        internal ControlInput? Input { get; init; }

        // The per-member issue behind an absent wiring.
        internal string? InputIssue { get; init; }

        internal bool Unplaced { get; init; }
    }

    internal sealed record ControlOutput(Guid? ConnectionId, int Address)
    {
        /// <summary>
        /// By default on drives Reverse and off drives Normal. Either can be set to null, and For
        /// then returns null for that state.
        /// </summary>
        internal TurnoutPosition? OnPosition { get; init; } = TurnoutPosition.Reverse;
        internal TurnoutPosition? OffPosition { get; init; } = TurnoutPosition.Normal;

        internal TurnoutPosition? For(bool isOn) => isOn ? OnPosition : OffPosition;

        internal MicroNodeOutputTarget? MicroNode { get; init; }

        // The configured turnout identity when the control drives a MicroNode counter turnout.
        internal TurnoutIdentity? Turnout { get; init; }
    }

    // One counter: its name, start value, switch-on/switch-off thresholds and value, plus an
    // optional reset value.
    internal sealed record Counter(Guid Id, string Name, int StartValue, int SwitchOnValue, int SwitchOffValue, int Value)
    {
        /// <summary>
        /// Null when the counter has no reset value.
        /// </summary>
        internal int? ResetValue { get; init; }
    }

    // One flagman: its mode, target, duration and forced-reset flag, with raw operations JSON
    // per transition.
    internal sealed record Flagman(Guid Id, string Name, Memory Mode, string TargetId, int DurationMs, bool ForcedReset)
    {
        /// <summary>
        /// Kept as raw text, not parsed here. Null when the transition has no operations.
        /// </summary>
        internal string? OnOperationsJson { get; init; }

        internal string? OffOperationsJson { get; init; }
    }

    internal enum Memory
    {
        Automatic,
        Manual,
        Timer,
        ByTrain,
        ByIndicator,
        WithIndicator,
        Toggle
    }

    internal enum ControlKind
    {
        OnOffSwitch,
        ToggleSwitch,
        PushButton,
        Indicator
    }

    internal enum LampOutputKind
    {
        Accessory,
        SignalHead
    }

    internal enum Presence
    {
        Absent,           // key not in the document (defaulted to false)
        Valid,            // exactly one key whose value is a boolean
        InvalidDefaulted  // value not boolean, or a duplicate key (raw last-write-wins, value false)
    }
}
