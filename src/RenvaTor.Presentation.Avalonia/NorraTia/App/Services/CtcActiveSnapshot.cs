using System;
using System.Collections.Generic;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>One block as the rendering sees it.</summary>
/// <param name="OccupyingTrainName">The occupying train's name for the operator to read, resolved at publish
/// time so a labeled block reads "Amtrak 44" instead of a GUID. Null when unoccupied, or when the occupant
/// has no displayable name.</param>
/// <param name="OccupancyUnknown">Track circuits have no absence proof at the axle layer
/// (<c>TrackOccupancy.Summary.CircuitState.cs</c>), so an unoccupied verdict on a track-circuit block is
/// unknown, not a known-empty inspection. Defaults to false so an axle-counter installation renders
/// byte-identical.</param>
/// <param name="OccupantNote">A proven occupant whose identity cannot be established (an occupied circuit
/// with no confident train to name), rendered truthfully as occupancy without identity. Null otherwise.</param>
public sealed record CtcBlockOccupancy(
    bool IsOccupied,
    string? OccupyingTrainName = null,
    Guid? OccupyingTrainId = null)
{
    /// <summary>
    /// Init-only and false unless set, so for any record that never sets it ShowsOccupied equals
    /// IsOccupied. Setting it true makes ShowsOccupied false whatever IsOccupied holds.
    /// </summary>
    public bool OccupancyUnknown { get; init; }

    /// <summary>Whether to fill the block as occupied — true only when occupancy is known and present, so an
    /// unknown circuit reads neutral rather than as a known-clear inspection.</summary>
    public bool ShowsOccupied => !OccupancyUnknown && IsOccupied;

    /// <summary>
    /// This record does not tie the note to IsOccupied or to OccupyingTrainName, so a note and a
    /// name can both be set. Whoever builds the record keeps them consistent.
    /// </summary>
    public string? OccupantNote { get; init; }
}

/// <summary>A mirrored stub-end block's exit labels: two ends a train-route player might name.</summary>
/// <param name="End1">The exit leaving the cell, as the alignment bakes it.</param>
/// <param name="End2">The opposite exit.</param>
/// <param name="MirroredCellIds">The mirrored cell's ids. A per-stable-cell view reads the block from that
/// stable's side, so those ids name End2 from their own side of the world instead.</param>
public sealed record CtcBlockExit(string End1, string End2, IReadOnlySet<Guid> MirroredCellIds)
{
    /// <summary>The end labels one cell is dressed with — "Entering End 1" when <see cref="MirroredCellIds"/>
    /// is empty.</summary>
    public (string Entering, string Leaving) ForCell(Guid cellId) => MirroredCellIds.Contains(cellId)
        ? (End2, End1)
        : (End1, End2);
}

/// <summary>One control as the rendering sees it.</summary>
/// <param name="Kind"><c>PushButton</c> or <c>Indicator</c>: the two things an operator does at the
/// table. Kept a string so Presentation.Core needs no engine enum.</param>
/// <param name="IsOn">The control's current value. A push button always reads false (momentary).</param>
public sealed record CtcControlState(string Kind, bool IsOn, string? OutputIssue = null)
{
    /// <summary>True for the momentary kind — the one a control station activates.</summary>
    public bool IsPushButton => Kind == "PushButton";

    /// <summary>
    /// Kind is compared with exact, case-sensitive string equality here and in IsPushButton, so any
    /// other string, including a differently cased "indicator", leaves both flags false and the
    /// control counts as neither kind.
    /// </summary>
    public bool IsIndicator => Kind == "Indicator";

    /// <summary>What this control is addressed as, for a role to name. Empty when it has no output and so no
    /// public name — the same rule the symbol palette and the control map apply.</summary>
    public string? Lamp { get; init; }

    /// <summary>Why <see cref="Lamp"/> is absent, named for the operator.</summary>
    public string? LampIssue { get; init; }

    /// <summary>Why the control has no input to act on, named for the operator. Null otherwise.</summary>
    public string? InputIssue { get; init; }

    /// <summary>The control's short name, as its symbol tag would show it. Empty when an operator has not
    /// renamed it, meaning its address is its name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>True for a control an operator has removed from its panel. The rendering never draws such a
    /// control, so a role's sense surface must not offer to hold or release one.</summary>
    public bool IsUnplaced { get; init; }
}

/// <summary>One train tag as the panel sees it: its train's way-building name, its current state, and the tag
/// itself, so the panel can both show it and change its symbol through
/// <see cref="CtcActiveSnapshot.SetTrainTagSymbolAsync"/>.</summary>
/// <param name="Tag">The tag's authored state. The panel reads <c>Symbol</c>, <c>Charged</c>, and
/// <c>RouteConsent</c>.</param>
public sealed record CtcTrainTag(Guid TrainId, string Name, string Symbol, TrainTagObservation Tag);

/// <summary>Whether a train-tag symbol change was accepted, and if not, why, so the panel can say why instead
/// of silently failing to save.</summary>
/// <param name="Accepted"><c>true</c> when the symbol was saved; <paramref name="Reason"/> is null then.</param>
public sealed record CtcTrainSymbolResult(bool Accepted, string? Reason)
{
    /// <summary>
    /// Always pairs acceptance with a null Reason, so a non-null Reason from these factories marks
    /// a refusal.
    /// </summary>
    public static CtcTrainSymbolResult Ok() => new(Accepted: true, Reason: null);

    /// <summary>
    /// The reason is stored as given and never checked, so an empty reason yields a refusal the
    /// panel has no words to explain.
    /// </summary>
    public static CtcTrainSymbolResult Refused(string reason) => new(Accepted: false, Reason: reason);
}

/// <summary>One signal as the rendering sees it. The name is the engine's own tag for the signal, held
/// verbatim so every part of the board that speaks about it does so in the same words as the rest of the
/// application. Carried here, not in the rendering, so a control can offer the same word the board itself
/// draws and call a signal what the table calls it.</summary>
/// <param name="Choices">The aspect's resolved interlocking, in the order the aspect names it. Only these
/// are offered as a hold, so an operator cannot choose one that would be refused anyway.</param>
/// <param name="Controller">The provenance of the current aspect, as the engine words it. When the aspect
/// originates with something else (or is a fail-safe that will not yield), overriding it here would not be
/// honoured, and the panel says so rather than letting an operator act on a control that is not theirs.</param>
public sealed record CtcSignalControl(
    string Name,
    string AspectName,
    string? Control,
    string Controller,
    IReadOnlyList<string> Choices,
    bool Held,
    bool RouteEndpoint)
{
    /// <summary>True when the signal is not held, at least one aspect is available to choose, and its control
    /// is unset or manual — the only condition under which overriding it here is meaningful.</summary>
    public bool Settable => !Held && Choices.Count > 0 && Control is null or "manual";
}
