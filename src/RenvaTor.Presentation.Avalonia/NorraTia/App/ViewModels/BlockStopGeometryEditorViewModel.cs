/*
 * Edits one block's stop-geometry plan through text fields, an edge and reference choice, and a
 * list of marker rows, and turns them into a `BlockStopGeometryEdit` only through `TryEdit`. The
 * constructor seeds the fields from a saved binding's edit, or starts a new plan with one blank
 * marker row. The editable properties report changes through `Changed`, which marks the plan as
 * edited, re-announces the derived properties, refreshes the marker commands and then calls the
 * host's callback. `Preview`, `Glyph`, `IsValid` and `HasChanges` are computed again on each read
 * from the current fields. The host sets `Available` to enable or disable adding and removing
 * markers.
 */
namespace NorraTia.App.ViewModels
{
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using global::RenvaTor.Presentation.Accounts;
using global::RenvaTor.Presentation.Placement;
using global::RenvaTor.Runtime.Contracts;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.RenvaTor;
using NorraTia.Domain.RenvaTor.ConfigJson;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.RenvaTor.Rendering;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>Validated editor view model for the selected railroad block detail.</summary>
public sealed class BlockStopGeometryEditorViewModel : ObservableObject
{
    /// <summary>
    /// Host callback, called last in `Changed`, after the derived properties have been
    /// re-announced.
    /// </summary>
    private readonly Action changed;
    private readonly BlockStopGeometryDetail detail;
    /// <summary>
    /// Saved edit from the binding, or null for a new plan; `HasChanges` compares against it and
    /// `ExistingStatus` uses it.
    /// </summary>
    private readonly BlockStopGeometryEdit? original;
    private readonly Guid bindingId;
    /// <summary>
    /// True when the binding carries a reason, so an edited plan counts as changed even when its
    /// values equal the saved ones.
    /// </summary>
    private readonly bool stale;
    private BlockStopGeometryEdge? edge;
    private BlockStopGeometryReference? reference;
    private string entry = "";
    private string exit = "";
    private string referenceOffset = "";
    private string referenceKind = "";
    private bool replacement;
    /// <summary>
    /// Only `Changed` sets this and nothing here clears it, so `HasChanges` stays false until the
    /// first edit, even for a stale plan.
    /// </summary>
    private bool edited;
    private bool available;

    public ObservableCollection<BlockStopMarkerRowViewModel> Markers { get; } = [];
    public IRelayCommand AddMarkerCommand { get; }
    public IRelayCommand<BlockStopMarkerRowViewModel?> RemoveMarkerCommand { get; }
    public string[] ReferenceLabels { get; } = ["Block entry", "Indicator"];

    public BlockStopGeometryEditorViewModel(BlockStopGeometryDetail detail, Action changed, BlockStopGeometryBinding? binding = null)
    {
        this.detail = detail;
        this.changed = changed;
        original = binding?.Edit;
        stale = binding?.Reason is not null;
        // A saved plan keeps its binding id, so rebuilt edits keep the same identity; a new plan
        // gets a fresh id.
        bindingId = original?.BindingId ?? Guid.NewGuid();
        var direction = RailroadDirectionMapping.From(detail.RailroadDirection);
        EdgeChoices = [.. detail.Edges.Select(row => new BlockStopEdgeChoiceViewModel(row, direction))];
        if (original is not null)
        {
            // When the saved edit names an entry end, the edge with that end wins whatever its id,
            // so the plan follows the block end; otherwise the match is by edge id. If nothing
            // matches, the edge stays null and `TryEdit` fails until the user picks one.
            edge = detail.Edges.FirstOrDefault(row => original.EntryEnd is { } end ? row.End == end : row.EdgeId == original.EdgeId);
            // Saved numbers are shown as invariant-culture text, so 12.5 appears with a dot
            // whatever the UI locale is.
            entry = Number(original.EntryOffsetMm);
            exit = Number(original.ExitOffsetMm);
            referenceOffset = Number(original.ReferenceOffsetMm);
            referenceKind = original.ReferenceKind;
            reference = detail.References.FirstOrDefault(row => row.ReferenceId == original.ReferenceId);
            replacement = original.ExplicitlyReplacesSource;
            // Each row gets this view model's `Changed` as its callback.
            foreach (var marker in original.Markers) Markers.Add(new(Changed, marker));
        }
        else Markers.Add(new(Changed, null));
        // Adding is capped at 32 rows and blocked while the editor is unavailable. Calling
        // `Changed` afterwards re-checks the limit, so adding the 32nd row disables the command.
        AddMarkerCommand = new RelayCommand(() => { Markers.Add(new(Changed, null)); Changed(); }, () => Available && Markers.Count < 32);
        // Removing needs at least two rows, so at least one row always remains.
        RemoveMarkerCommand = new RelayCommand<BlockStopMarkerRowViewModel?>(row => { if (row is not null) { Markers.Remove(row); Changed(); } }, row => Available && row is not null && Markers.Count > 1);
    }

    public ImmutableArray<BlockStopGeometryEdge> Edges => detail.Edges;
    public ImmutableArray<BlockStopEdgeChoiceViewModel> EdgeChoices { get; }
    public BlockStopEdgeChoiceViewModel? EdgeChoice { get => EdgeChoices.FirstOrDefault(row => row.Value == Edge); set => Edge = value?.Value; }
    public ImmutableArray<BlockStopGeometryReference> References => detail.References;
    /// <summary>
    /// Translates between the labels in `ReferenceLabels` and the stored kind codes; any other
    /// label stores an empty kind, which `TryEdit` treats as referenced from the entry.
    /// </summary>
    public string ReferenceLabel { get => referenceKind == "block-entry" ? "Block entry" : referenceKind == "indicator" ? "Indicator" : ""; set => ReferenceKind = value == "Block entry" ? "block-entry" : value == "Indicator" ? "indicator" : ""; }
    public string BlockName => detail.Block.Name;
    public bool Available
    {
        get => available;
        // Refreshes the commands only when the value actually changes, and does not mark the plan
        // as edited.
        internal set { if (SetProperty(ref available, value)) { AddMarkerCommand.NotifyCanExecuteChanged(); RemoveMarkerCommand.NotifyCanExecuteChanged(); } }
    }

    public string ExistingStatus => original is null ? "New plan" : stale ? "This saved plan needs review because the block, its track or its markers changed. Confirm the current values before saving." : "Saved Head-aligned plan.";
    public BlockStopGeometryEdge? Edge
    {
        get => edge;
        set { if (SetProperty(ref edge, value)) Changed(); }
    }

    public BlockStopGeometryReference? Reference
    {
        get => reference;
        set { if (SetProperty(ref reference, value)) Changed(); }
    }

    public string ReferenceKind
    {
        get => referenceKind;
        set { if (SetProperty(ref referenceKind, value ?? "")) Changed(); }
    }

    public string EntryText
    {
        get => entry;
        set { if (SetProperty(ref entry, value ?? "")) Changed(); }
    }

    public string ExitText
    {
        get => exit;
        set { if (SetProperty(ref exit, value ?? "")) Changed(); }
    }

    public string ReferenceOffsetText
    {
        get => referenceOffset;
        set { if (SetProperty(ref referenceOffset, value ?? "")) Changed(); }
    }

    public bool ExplicitlyReplacesSource
    {
        get => replacement;
        set { if (SetProperty(ref replacement, value)) Changed(); }
    }

    public bool IsIndicator => referenceKind == "indicator";
    public bool HasSource => detail.Block.HasSourceMarkers || detail.Block.SourceConflict || detail.Block.SourceReason is not null;
    /// <summary>
    /// Any edit counts for a new plan. For a saved plan, an edit counts if the plan is stale, if
    /// the current values don't form a valid edit, or if `SameEdit` reports a difference; editing a
    /// plan that isn't stale back to its saved values gives false.
    /// </summary>
    public bool HasChanges => original is not null ? edited && (stale || !TryEdit(out var value) || !BlockStopGeometryValidation.SameEdit(original, value!)) : edited;
    public bool IsValid => TryEdit(out _);
    /// <summary>
    /// When `AlongEdge` is true, travel runs from source to target, otherwise the reverse;
    /// positions are always given from the source node.
    /// </summary>
    public string TrackDescription => edge is null ? "Choose where trains enter the block." : edge.LengthMm <= 0 ? "This track has no length yet. Record the block's length in Track measurements, which refreshes the layout from the website, then set up markers." : $"{(edge.End is { } stopping ? $"{EdgeChoices.First(row => row.Value == edge).EntryWords}. The plan stays with this end of the block when the layout is refreshed. " : "")}{MeasurementText.Millimetres(edge.LengthMm)} measured. Travel {(edge.AlongEdge ? $"{edge.SourceName} → {edge.TargetName}" : $"{edge.TargetName} → {edge.SourceName}")}. Coordinates are measured from {edge.SourceName}.";
    /// <summary>
    /// Head stop = reference + sign(exit − entry) × the smallest distance+ramp among the markers.
    /// For example, with reference 1000, entry 1000, exit 3000 and markers (200, 300) and (100,
    /// 150), the minimum is 250, giving 1250; if exit were below entry, the sign is −1, giving 750.
    /// </summary>
    public string Preview => TryEdit(out var value) ? $"Train head stops at {MeasurementText.Millimetres(value!.ReferenceOffsetMm + Math.Sign(value.ExitOffsetMm - value.EntryOffsetMm) * value.Markers.Min(row => row.DistanceMm + row.RampMm))} from {edge!.SourceName}. Reference: {MeasurementText.Millimetres(value.ReferenceOffsetMm)}." : "Choose the track and reference, then enter millimetres within the directed interval. Each stop must fit inside it.";
    public string SourceSummary => HasSource ? $"Original marker definitions: {detail.Block.SourceMarkerCount}. {(detail.Block.SourceConflict ? "Conflicting originals need your explicit replacement." : detail.Block.SourceReason is null ? "Review original values before replacing them." : "Some original settings are unresolved or unsupported.")}" : "No imported markers. This creates your own Head-aligned plan.";
    /// <summary>
    /// Flattens every source's markers; a source without a cell id is labelled Graph, otherwise
    /// Panel, and indexes are shown counting from 1.
    /// </summary>
    public ImmutableArray<string> OriginalMarkers => [.. detail.Sources.SelectMany(source => source.Markers.Select(marker => $"{(source.CellId is null ? "Graph" : "Panel")} marker {marker.Index + 1}: {marker.Type}; alignment {(string.IsNullOrEmpty(marker.Alignment) ? "unspecified" : marker.Alignment)}; offset {(marker.DistanceMm is { } a ? MeasurementText.Millimetres(a) : "unknown")}; braking distance {(marker.RampMm is { } b ? MeasurementText.Millimetres(b) : "unknown")}{(marker.Reason == "organization_stop_geometry_source_one_way" ? "; imported from TrainController for trains entering at one end, kept and shown, not run yet" : marker.Reason is not null || marker.DisplayLossCount > 0 ? "; review required" : "")}"))];

    public BlockGlyphConfig.Facts Glyph
    {
        get
        {
            var end = BlockMarkerAnchor.ToBlockEnd(edge?.End);
            // Block length is known only with an edge and parsed, distinct entry and exit values;
            // otherwise it is null.
            var stopping = edge is not null && BlockStopMarkerRowViewModel.Millimetres(entry, out var entryMm) && BlockStopMarkerRowViewModel.Millimetres(exit, out var exitMm) && exitMm != entryMm;
            // Parsed again without checking, so the glyph can draw input that is still incomplete.
            BlockStopMarkerRowViewModel.Millimetres(entry, out var entryPosition);
            BlockStopMarkerRowViewModel.Millimetres(exit, out var exitPosition);
            // Marker positions count from the indicator offset when it parses, otherwise from the
            // entry.
            var governedReference = referenceKind == "indicator" && BlockStopMarkerRowViewModel.Millimetres(referenceOffset, out var target) ? target : entryPosition;
            var blockLengthMm = stopping ? Math.Abs(exitPosition - entryPosition) : (double?)null;
            // Snapshot of the rows, so the index and count passed to `GovernedPosition` agree.
            var markerFacts = Markers.ToArray();
            var frame = new BlockScreenFrame(detail.End1FirstOnScreen);
            var markers = new List<BlockMarkerRenderInfo>(markerFacts.Length);
            for (var i = 0; i < markerFacts.Length; i++)
            {
                var marker = markerFacts[i];
                // A row whose distance or ramp doesn't parse is skipped, not drawn.
                if (!BlockStopMarkerRowViewModel.Millimetres(marker.DistanceText, out var distance) || !BlockStopMarkerRowViewModel.Millimetres(marker.RampText, out var ramp)) continue;
                var isBrake = marker.Type == "brake";
                // A stop adds its ramp and a brake does not. For example, with entry 500,
                // indicator 800, distance 100 and ramp 50, a stop is drawn at 300+100+50=450 and a
                // brake at 400, with its ramp drawn as a length.
                var governedPosition = Math.Abs(governedReference - entryPosition) + distance + (isBrake ? 0 : ramp);
                markers.Add(new(isBrake ? "Brake" : "Stop", (float)BlockGlyphConfig.GovernedPosition(governedPosition, end, blockLengthMm, i, markerFacts.Length, frame), BlockGlyphConfig.GovernedTravel(end, frame), isBrake ? BlockGlyphConfig.InchesOf(ramp) : null));
            }
            return new(BlockExitEnds.Both, markers, frame);
        }
    }

    internal bool TryEdit(out BlockStopGeometryEdit? value)
    {
        value = null;
        // Requires a usable edge with positive length, parsed entry and exit, exit greater than
        // entry exactly when the edge runs along, explicit replacement when source markers exist,
        // and a chosen reference for indicators.
        if (edge is null || edge.Reason is not null || edge.LengthMm <= 0 || !BlockStopMarkerRowViewModel.Millimetres(entry, out var entryMm) || !BlockStopMarkerRowViewModel.Millimetres(exit, out var exitMm) || (exitMm > entryMm) != edge.AlongEdge || HasSource && !replacement || referenceKind == "indicator" && reference is null) return false;
        // References other than an indicator sit at the entry offset.
        var referenceMm = entryMm;
        if (referenceKind == "indicator" && !BlockStopMarkerRowViewModel.Millimetres(referenceOffset, out referenceMm)) return false;
        var builder = ImmutableArray.CreateBuilder<BlockStopGeometryMarker>();
        foreach (var row in Markers)
        {
            // One invalid row rejects the whole edit.
            if (!row.TryValue(out var marker)) return false;
            builder.Add(marker!);
        }
        // The reference id is kept only for indicators; the entry end is stored so a reload
        // matches the edge by end.
        value = new(bindingId, detail.Block.BlockId, edge.EdgeId, edge.SourceNodeId, edge.TargetNodeId, edge.LengthMm, entryMm, exitMm, referenceKind, IsIndicator ? reference?.ReferenceId : null, referenceMm, detail.Block.SourceSha256, replacement, builder.ToImmutable()) { EntryEnd = edge.End };
        // `value` is already set here even when validation fails, so callers must rely on the
        // returned bool.
        return BlockStopGeometryValidation.ValidEdit(value);
    }

    private void Changed()
    {
        edited = true;
        // The derived properties are re-announced first, so the host callback below sees the
        // updated state.
        foreach (var property in new[] { nameof(HasChanges), nameof(IsValid), nameof(IsIndicator), nameof(ReferenceLabel), nameof(EdgeChoice), nameof(TrackDescription), nameof(Preview), nameof(Glyph) }) OnPropertyChanged(property);
        AddMarkerCommand.NotifyCanExecuteChanged();
        RemoveMarkerCommand.NotifyCanExecuteChanged();
        changed();
    }

    /// <summary>
    /// Invariant culture, so the text does not depend on the UI locale.
    /// </summary>
    private static string Number(double value) => value.ToString(CultureInfo.InvariantCulture);
}
}
