/*
 * Reacts to property changes on the main view model. The toolkit's observable fields call partial
 * On…Changed hooks. These hooks save chrome visibility, restart layout loading with a fresh
 * cancellation token, update the live session and paint tool when the editor scene changes, and
 * pick the editor scene when the active panel changes. Scenes are cached by panel id, or by panel
 * instance when a panel has no id. AuthoringScope keeps count of in-flight authoring work so that
 * bindings to IsAuthoringInFlight and IsSaving refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Application.RenvaTor.Painting;
using NorraTia.Domain.Enums.RenvaTor;
using Avalonia.Media;

namespace NorraTia.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Changing the active panel also raises change notifications for the review and multi-panel
    /// properties derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PanelReviewSummary))]
    [NotifyPropertyChangedFor(nameof(PanelNeedsReview))]
    [NotifyPropertyChangedFor(nameof(PanelBlocksOperation))]
    [NotifyPropertyChangedFor(nameof(HasMultiplePanels))]
    private EditorPanelModel? _activePanel;

    [ObservableProperty]
    private bool _isDirty;

    [ObservableProperty]
    private string? _lastLiveTurnoutVerdict;


    [ObservableProperty]
    private LiveFeedReadiness _liveReadiness;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPaintMode))]
    [NotifyPropertyChangedFor(nameof(ArmedBrushDescription))]
    private PaintBrush? _armedBrush;

    /// <summary>How often a live panel is re-read as a safety check.</summary>
    private static readonly TimeSpan LiveSafetyPollInterval = TimeSpan.FromSeconds(10);

    /// <summary>The default wall-clock limit per live-state read.</summary>
    public static readonly TimeSpan DefaultLiveReadTimeout = TimeSpan.FromSeconds(10);

    partial void OnSidePanelVisibleChanged(bool value) => PersistChrome();

    partial void OnLayoutsPanelVisibleChanged(bool value) => PersistChrome();

    partial void OnSelectedLayoutChanged(LayoutListItem? value)
    {
        // Returns early when the selection is cleared or while _loadingInitial is set, so no load
        // starts in either case.
        if (value is null || _loadingInitial) return;

        // Any earlier load's token is cancelled and disposed before a new one is created, giving
        // each selection its own token.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        LoadPanelAsync(value, _loadCts.Token);
    }

    partial void OnEditorChanged(TrackEditorScene value)
    {
        ApplyVirtualSignalChoice(value);
        // The live session is turned on only when the new scene is in Live mode; any other mode
        // passes false.
        SyncLiveSession(value.Mode == SwitchboardDisplayMode.Live);
        PutThePaintToolDownOutsideEdit(value.Mode);
        SelectBlockBrushCommand.NotifyCanExecuteChanged();
    }

    partial void OnModeChanged(EditorMode value) => ApplyModePreferences();

    partial void OnActivePanelChanged(EditorPanelModel? value)
    {
        if (value is null) return;

        // A panel with no id is recorded as Guid.Empty.
        _activePanelId = value.PanelId ?? Guid.Empty;
        // Undo history is tied to one panel, so it is cleared on every switch.
        _history.Clear();

        // A paint report is retired only when it belongs to a different panel than the one now
        // active.
        if (_paintReportPanelId != Guid.Empty && _paintReportPanelId != _activePanelId)
        {
            RetirePaintReport();
        }

        if (value.PanelId is Guid panelId)
        {
            // When the id has no cached scene, Editor keeps its current scene.
            if (_panelScenes.TryGetValue(panelId, out var scene))
            {
                Editor = scene;
            }
        }
        else
        {
            // Panels without an id are cached by model instance, so the scene is built once and
            // reused when the same panel is shown again.
            if (_unidentifiedPanelScenes.TryGetValue(value, out var cached))
            {
                Editor = cached;
                return;
            }

            var created = TrackEditorScene.FromModel(value.ToScene());
            _unidentifiedPanelScenes[value] = created;
            Editor = created;
        }
    }

    partial void OnArmedBrushChanged(PaintBrush? value)
    {
        // Changing or disarming the brush drops the current paint report and asks the view to
        // redraw.
        RetirePaintReport();
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// True when the cell lies within the block's footprint, counting a
    /// span of at least one column and one row.
    /// </summary>
    internal static bool IsInsideBlock(EditorCell c, EditorCell block) =>
        c.Col >= block.Col && c.Col < block.Col + Math.Max(1, block.SpanWidth)
        && c.Row >= block.Row && c.Row < block.Row + Math.Max(1, block.SpanHeight);

    private sealed record BlockPropertiesWrite(
        Guid PanelId, TrackEditorScene Scene, EditorCell Prior, string ConfigJson);

    private sealed record BlockPropertiesSaveFailure(string Message);

    /// <summary>
    /// Scoped so the reentrancy counter always balances — a throw inside a
    /// save must not leave the editor permanently gated on authoring.
    /// </summary>
    private sealed class AuthoringScope : IDisposable
    {
        private readonly MainViewModel _owner;
        /// <summary>
        /// Makes Dispose idempotent, so a second call cannot decrement the counter twice.
        /// </summary>
        private bool _released;

        public AuthoringScope(MainViewModel owner)
        {
            _owner = owner;
            _owner._authoringInFlight++;
            _owner.OnPropertyChanged(nameof(IsAuthoringInFlight));
            _owner.OnPropertyChanged(nameof(IsSaving));
        }

        public void Dispose()
        {
            if (_released) return;
            _released = true;

            _owner._authoringInFlight--;
            _owner.OnPropertyChanged(nameof(IsAuthoringInFlight));
            _owner.OnPropertyChanged(nameof(IsSaving));
        }
    }
}
