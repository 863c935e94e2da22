/*
 * Gathers cells from the active scene and every other panel's scene, works out end names for a
 * marker, and saves edited block details and linked sensor configurations through the layout
 * writer one cell at a time. A save checks its guards, compares each edit with the current cells
 * to build a list of writes, sends them in order, and applies each to its scene only once the
 * writer accepts it. Accepted writes become one undo/redo entry. The in-flight flag, the per-form
 * failure table and the cached panel scenes are shared across calls. The session-lock members
 * track lock changes, report refusals and reload the diagram when it is locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.ViewModels;

public sealed partial class MainViewModel
{



    [ObservableProperty]
    private LayoutListItem? _selectedLayout;

    /// <summary>
    /// The active panel's scene; the save compares it by reference to detect a panel switch during
    /// its awaits.
    /// </summary>
    [ObservableProperty]
    private TrackEditorScene _editor;


    /// <summary>
    /// Every cell across the active scene and the other panels' scenes, each cell id once.
    /// </summary>
    public IReadOnlyList<EditorCell> BlockPropertyCells()
    {
        // The active scene comes first in BlockPropertyScenes, so for a repeated cell id the
        // active scene's copy is kept and later copies are dropped.
        var seen = new HashSet<Guid>();
        return BlockPropertyScenes()
            .SelectMany(panel => panel.Scene.AllCells())
            .Where(cell => seen.Add(cell.CellId))
            .ToArray();
    }

    /// <summary>
    /// Gives each identified panel its index and name from Panels; a scene whose panel model is not
    /// found gets index int.MaxValue and an empty name.
    /// </summary>
    public BlockPropertiesEndNames BlockPropertyEndNames(EditorCell marker)
    {
        var panels = new List<(Guid PanelId, int Index, string Name, IReadOnlyList<EditorCell> Cells)>();
        foreach ((Guid panelId, TrackEditorScene scene) in BlockPropertyScenes())
        {
            // Panels without an id are skipped, and so is a repeated id, which leaves the active
            // scene's cells for the active panel because that scene is listed first.
            if (panelId == Guid.Empty || panels.Any(panel => panel.PanelId == panelId))
            {
                continue;
            }

            EditorPanelModel? model = Panels.FirstOrDefault(panel => panel.PanelId == panelId);
            panels.Add((panelId, model?.Index ?? int.MaxValue, model?.Name ?? string.Empty, scene.AllCells().ToArray()));
        }

        return BlockPropertiesEndNames.For(marker, panels);
    }

    /// <summary>
    /// Writes the block's edited details and any changed linked sensors. Returns null on success
    /// (or when nothing changed), otherwise the error sentence also shown in <see cref="Status"/>.
    /// </summary>
    public async Task<string?> SaveBlockPropertiesAsync(EditorCell original, BlockPropertiesViewModel form)
    {
        ArgumentNullException.ThrowIfNull(form);
        // Sets the flag to 1 only if it was 0. This early return sits outside the try, so a
        // refused second call leaves the running save's flag alone.
        if (Interlocked.CompareExchange(ref _blockPropertiesSaveInFlight, 1, 0) != 0)
        {
            return "Block details are already being saved. Wait for that save to finish.";
        }

        try
        {
            // Once a form has a recorded partial or unknown-outcome failure, every later save of
            // that same form repeats the failure, so the user has to reopen the details.
            if (_blockPropertiesSaveFailures.TryGetValue(form, out var priorFailure))
            {
                return BlockPropertiesError(priorFailure.Message);
            }

            if (RefusedByLive("Applying cell properties"))
            {
                // The refusal's message is whatever Status holds after the check.
                return Status;
            }

            if (!CanAuthor)
            {
                return BlockPropertiesError("Block editing is unavailable while this layout is operating. Return to edit mode before saving details.");
            }

            if (RefusedByPanelIdentity())
            {
                return Status;
            }

            if (_writer is null)
            {
                return BlockPropertiesError("Block details cannot be saved because the layout writer is unavailable.");
            }

            if (IsAuthoringInFlight)
            {
                return BlockPropertiesError("Another layout change is being saved. Wait for it to finish before applying these details.");
            }

            // Captured before any await so the loop can tell if the panel, the scene or the
            // document was swapped while writes were pending.
            Guid activePanelId = _activePanelId;
            TrackEditorScene activeScene = Editor;
            var document = _document;

            EditorCell[] current = activeScene.AllCells().Where(cell => cell.CellId == original.CellId).ToArray();
            // Exactly one cell with this id must exist in the active scene, and it must still
            // equal the opened cell by value. An empty id is refused.
            if (original.CellId == Guid.Empty || current.Length != 1 || current[0] != original)
            {
                return BlockPropertiesError("This block changed while its details were open. Close and reopen the details before saving.");
            }

            // A null configJson means the block's own configuration needs no write; only sensor
            // edits may remain.
            if (!form.TryBuild(current[0].ConfigJson, out var configJson, out var sensorEdits, out var buildError))
            {
                return BlockPropertiesError(buildError ?? "Review the highlighted block details before saving.");
            }

            IReadOnlyList<(Guid PanelId, TrackEditorScene Scene)> scenes = BlockPropertyScenes();
            var writes = new List<BlockPropertiesWrite>();
            // Ordinal comparison, so any character difference counts as a change and an identical
            // string adds no write.
            if (configJson != null && !string.Equals(current[0].ConfigJson, configJson, StringComparison.Ordinal))
            {
                writes.Add(new BlockPropertiesWrite(activePanelId, activeScene, current[0], configJson));
            }

            foreach (BlockLinkedSensorEdit edit in sensorEdits)
            {
                var matches = scenes
                    .SelectMany(panel => panel.Scene.AllCells()
                        .Where(cell => cell.CellId == edit.Cell.CellId)
                        .Select(cell => (panel.PanelId, panel.Scene, Cell: cell)))
                    .ToArray();
                // The sensor must resolve to a single cell in an identified panel, because the
                // update request needs a real PanelId.
                if (edit.Cell.CellId == Guid.Empty || matches.Length != 1 || matches[0].PanelId == Guid.Empty)
                {
                    return BlockPropertiesError("A linked sensor no longer has one identifiable panel. Reload the layout before editing its details.");
                }

                var match = matches[0];
                if (match.Cell != edit.Cell)
                {
                    return BlockPropertiesError("A linked sensor changed while these details were open. Close and reopen the block details before saving.");
                }

                if (!string.Equals(match.Cell.ConfigJson, edit.ConfigJson, StringComparison.Ordinal))
                {
                    // Refuses a second write for a cell already queued, such as a sensor that is
                    // the block itself or appears twice in the edits.
                    if (writes.Any(write => write.Prior.CellId == edit.Cell.CellId))
                    {
                        return BlockPropertiesError("The details contain more than one change for the same sensor. Close and reopen the block details before saving.");
                    }

                    writes.Add(new BlockPropertiesWrite(match.PanelId, match.Scene, match.Cell, edit.ConfigJson));
                }
            }

            // With nothing to write, no writer call and no history entry are made.
            if (writes.Count == 0)
            {
                Status = "Block details are unchanged.";
                return null;
            }

            // The loop runs inside the authoring scope, which is disposed once the loop ends,
            // including when it stops early.
            using (BeginAuthoring())
            {
                var acknowledged = new List<BlockPropertiesWrite>();
                string? failure = null;
                bool outcomeUnknown = false;

                foreach (BlockPropertiesWrite write in writes)
                {
                    // Checked before every write because each earlier await could let the user
                    // switch panel or layout.
                    if (_activePanelId != activePanelId || !ReferenceEquals(Editor, activeScene) || !ReferenceEquals(_document, document))
                    {
                        failure = "The open layout or panel changed during the save.";
                        break;
                    }

                    // The queued cell is looked up again in its own scene so a change made since
                    // the queue was built stops the loop instead of being overwritten.
                    EditorCell[] prior = write.Scene.AllCells().Where(cell => cell.CellId == write.Prior.CellId).ToArray();
                    if (prior.Length != 1 || prior[0] != write.Prior)
                    {
                        failure = "A block or linked sensor changed before its details could be saved.";
                        break;
                    }

                    try
                    {
                        // A false result is a refusal without a reason; the scene is left
                        // untouched and no later write is sent.
                        if (!await _writer.UpdateCellAsync(BlockPropertiesRequest(write, write.ConfigJson), CancellationToken.None))
                        {
                            failure = "The layout refused the next change and did not supply a reason.";
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        string? refusal = RefusalSentence(ex);
                        // A missing or blank refusal sentence means the writer may or may not have
                        // applied the change, so the outcome is marked unknown.
                        outcomeUnknown = string.IsNullOrWhiteSpace(refusal);
                        failure = refusal ?? "The save did not receive an acknowledgement. Its outcome is unknown.";
                        (_logger ?? NullLogger<MainViewModel>.Instance).LogWarning(
                            ex,
                            "Block details save failed for cell {CellId} on panel {PanelId}",
                            write.Prior.CellId,
                            write.PanelId);
                        break;
                    }

                    // The local scene changes only after the writer has accepted the write, so the
                    // scenes reflect only accepted writes.
                    write.Scene.ApplyCells(new[] { BlockPropertiesUpdatedCell(write, write.ConfigJson) });
                    acknowledged.Add(write);
                }

                bool sameDocument = ReferenceEquals(_document, document);
                // History and reloading the open form need the same document and the same active
                // scene; marking dirty needs only the same document.
                bool sameScene = sameDocument && _activePanelId == activePanelId && ReferenceEquals(Editor, activeScene);
                if (acknowledged.Count > 0)
                {
                    if (sameScene)
                    {
                        RecordBlockPropertiesHistory(acknowledged);
                        EditorCell reloaded = activeScene.AllCells().FirstOrDefault(cell => cell.CellId == original.CellId);
                        // FirstOrDefault returns a default cell with an empty id when the block is
                        // gone, and then the form is not reloaded.
                        if (reloaded.CellId != Guid.Empty)
                        {
                            Properties.Load(reloaded);
                        }
                    }

                    if (sameDocument)
                    {
                        IsDirty = true;
                    }

                    SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
                }

                if (failure != null)
                {
                    // Example: three writes where the second is refused gives "1 of 3 changes were
                    // saved. Those changes remain saved." followed by the failure and the next
                    // step.
                    string saved = acknowledged.Count == 0
                        ? "No changes were acknowledged."
                        : $"{acknowledged.Count} of {writes.Count} changes were saved. Those changes remain saved.";
                    string next = outcomeUnknown
                        ? "Reload the layout before trying again so you can check what was saved."
                        : "Close and reopen the block details before trying again.";
                    string message = $"{saved} {failure} {next}";
                    // A clean refusal with nothing saved is not remembered, so the same form can
                    // be saved again; partial or unknown outcomes lock the form through the check
                    // at the top.
                    if (acknowledged.Count > 0 || outcomeUnknown)
                    {
                        _blockPropertiesSaveFailures.Add(form, new BlockPropertiesSaveFailure(message));
                    }

                    return BlockPropertiesError(message);
                }

                Status = "Block details saved. Save the layout to update its operational graph.";
                return null;
            }
        }
        finally
        {
            // Releases the guard on every path inside the try, including failures and exceptions.
            Volatile.Write(ref _blockPropertiesSaveInFlight, 0);
        }
    }

    /// <summary>
    /// The active scene comes first. Other panels are skipped if they are the active panel by
    /// reference or share its id; the rest get a scene built from the panel model once and cached,
    /// by id or by panel object when there is no id. A cached scene is reused even if the panel
    /// model changes later.
    /// </summary>
    private IReadOnlyList<(Guid PanelId, TrackEditorScene Scene)> BlockPropertyScenes()
    {
        var scenes = new List<(Guid PanelId, TrackEditorScene Scene)> { (_activePanelId, Editor) };
        foreach (EditorPanelModel panel in Panels)
        {
            if (ReferenceEquals(panel, ActivePanel))
            {
                continue;
            }

            TrackEditorScene? scene;
            if (panel.PanelId is Guid panelId)
            {
                if (panelId == _activePanelId)
                {
                    continue;
                }

                if (!_panelScenes.TryGetValue(panelId, out scene))
                {
                    scene = TrackEditorScene.FromModel(panel.ToScene());
                    _panelScenes[panelId] = scene;
                }
            }
            else if (!_unidentifiedPanelScenes.TryGetValue(panel, out scene))
            {
                scene = TrackEditorScene.FromModel(panel.ToScene());
                _unidentifiedPanelScenes[panel] = scene;
            }

            // Panels without an id are reported with Guid.Empty, which callers treat as
            // unidentifiable.
            scenes.Add((panel.PanelId ?? Guid.Empty, scene));
        }

        return scenes;
    }

    private void RecordBlockPropertiesHistory(IReadOnlyList<BlockPropertiesWrite> acknowledged)
    {
        // A copy, so the history entry keeps exactly the writes accepted in this save.
        BlockPropertiesWrite[] captured = acknowledged.ToArray();
        _history.Record(new EditorOperation(
            "edit block details",
            () => { },
            () => { },
            writer => ReplayBlockPropertiesAsync(writer, captured, revert: false),
            writer => ReplayBlockPropertiesAsync(writer, captured, revert: true)));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    private static async Task ReplayBlockPropertiesAsync(ILayoutEditorWriter writer, IReadOnlyList<BlockPropertiesWrite> writes, bool revert)
    {
        // Undo replays in reverse order so a cell written twice ends at its earliest prior value.
        IEnumerable<BlockPropertiesWrite> ordered = revert ? writes.Reverse() : writes;
        foreach (BlockPropertiesWrite write in ordered)
        {
            // When undoing, a blank prior configuration is written as "{}".
            string json = revert
                ? (string.IsNullOrWhiteSpace(write.Prior.ConfigJson) ? "{}" : write.Prior.ConfigJson)
                : write.ConfigJson;
            if (!await writer.UpdateCellAsync(BlockPropertiesRequest(write, json), CancellationToken.None))
            {
                // Stops the replay at the first refusal; cells replayed before it keep their new
                // values in both the layout and the scene.
                throw new InvalidOperationException("The layout refused to restore block details.");
            }

            write.Scene.ApplyCells(new[] { BlockPropertiesUpdatedCell(write, json) });
        }
    }

    private static UpdateCellRequest BlockPropertiesRequest(BlockPropertiesWrite write, string json)
    {
        // Name, DCC address and track class come from the prior cell, so only the configuration
        // changes.
        return new UpdateCellRequest(write.Prior.CellId)
        {
            PanelId = write.PanelId,
            ConfigJson = json,
            Name = write.Prior.Name,
            DccAddress = write.Prior.DccAddress,
            TrackClass = write.Prior.TrackClass,
        };
    }

    private static EditorCell BlockPropertiesUpdatedCell(BlockPropertiesWrite write, string json)
    {
        // Copies the prior cell with the new configuration, then recomputes its block rendering
        // from it.
        EditorCell cell = write.Prior with { ConfigJson = json };
        return TrackEditorScene.WithBlockRenderProjection(in cell);
    }

    /// <summary>
    /// Puts the error in Status and also returns it, so callers can hand it back in one step.
    /// </summary>
    private string BlockPropertiesError(string message)
    {
        Status = message;
        return message;
    }

    public LayoutSessionLockViewModel? SessionLock
    {
        get => _sessionLock;
        set
        {
            // Setting the same instance does nothing; otherwise the handler moves from the old
            // lock to the new one.
            if (ReferenceEquals(_sessionLock, value))
            {
                return;
            }

            if (_sessionLock is not null)
            {
                _sessionLock.Changed -= OnSessionLockChanged;
            }

            _sessionLock = value;
            if (_sessionLock is not null)
            {
                _sessionLock.Changed += OnSessionLockChanged;
            }

            OnPropertyChanged(nameof(SessionLock));
            // Runs the change handler once at once, so lock state, notices and any pending reload
            // match the new lock.
            OnSessionLockChanged(this, EventArgs.Empty);
        }
    }

    public bool IsDiagramSessionLocked => _sessionLock is { IsLocked: true };

    public string? LastSessionLockRefusal { get; private set; }

    private bool RefusedBySessionLock(string operation)
    {
        LayoutSessionLockViewModel? sessionLock = _sessionLock;
        if (sessionLock is null || !sessionLock.IsLocked)
        {
            return false;
        }

        // Records which operation was refused and shows the lock's sentence.
        LastSessionLockRefusal = operation;
        Status = sessionLock.Sentence;
        return true;
    }

    private void OnSessionLockChanged(object? sender, EventArgs args)
    {
        if (!IsDiagramSessionLocked)
        {
            LastSessionLockRefusal = null;
            // The unlock notice is shown only on a change from locked to unlocked, tracked by
            // _wasSessionLocked.
            if (_wasSessionLocked)
            {
                string? notice = _sessionLock?.Notice;
                Status = !string.IsNullOrEmpty(notice)
                    ? notice + " The track diagram can be edited again."
                    : "The track diagram can be edited again.";
            }
        }

        _wasSessionLocked = IsDiagramSessionLocked;
        // A reload requested while the diagram was unlocked starts once the lock reports locked,
        // and the request is cleared so it runs once.
        if (IsDiagramSessionLocked && _reloadWhenLocked)
        {
            _reloadWhenLocked = false;
            LastLockReload = ReloadLockedDiagramAsync();
        }

        OnPropertyChanged(nameof(IsDiagramSessionLocked));
        OnAuthoringAvailabilityChanged();
    }

    public Task? LastLockReload { get; private set; }

    private void OnDiagramLockRefusal()
    {
        // If the diagram is already locked the reload starts now; otherwise it waits for the next
        // lock change.
        if (IsDiagramSessionLocked)
        {
            LastLockReload = ReloadLockedDiagramAsync();
            return;
        }

        _reloadWhenLocked = true;
    }

    private async Task ReloadLockedDiagramAsync()
    {
        // Yields first so the caller finishes before the reload work begins.
        await Task.Yield();
        Guid layoutId = CurrentLayoutId;
        if (layoutId != Guid.Empty)
        {
            await ReloadActiveLayoutAsync(layoutId);
        }

        // After the reload, the lock's sentence is shown again if the lock still holds.
        LayoutSessionLockViewModel? sessionLock = _sessionLock;
        if (sessionLock is not null && sessionLock.IsLocked)
        {
            Status = sessionLock.Sentence;
        }
    }

    /// <summary>
    /// Walks every inner exception of an AggregateException and the InnerException chain of any
    /// other exception, matching a catalog refusal whose reason equals the given string exactly.
    /// </summary>
    private static bool IsSessionLockRefusal(Exception? error) => error switch
    {
        null => false,
        NativeCatalogRefusedException refused => refused.Reason == "layout_session_active",
        AggregateException aggregate => aggregate.InnerExceptions.Any(IsSessionLockRefusal),
        _ => IsSessionLockRefusal(error.InnerException),
    };
}
