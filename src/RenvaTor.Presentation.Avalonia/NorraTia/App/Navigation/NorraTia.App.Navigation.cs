using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.Logging;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

namespace NorraTia.App.Navigation;

/// <summary>
/// The switchboard editor as a workspace surface. It opens blank — a layout is loaded and built on
/// only when the operator actually asks for the editor — so an operator who never wants it never
/// pays for it. It opens in the mode it was given.
/// </summary>
public sealed class LayoutEditorSurface : IDesktopSurfaceLease, IAsyncDisposable
{
    private readonly ILayoutCatalog catalog;
    private readonly ILayoutEditorCatalog editorCatalog;
    private readonly IElementPaletteCatalog paletteCatalog;
    private readonly ILayoutEditorWriter writer;
    private readonly ICurrentLayoutContext layout;
    private readonly EditorMode startingMode;

    private readonly ILayoutSessionLock? sessionLock;

    /// <summary>The notice shown at the foot of the editor while editing. Read when the view is built.</summary>
    private readonly Func<string>? editNotice;

    /// <summary>How an edit-mode operator runs — the same ignition the Run surface uses.</summary>
    private readonly Func<Task>? run;

    private MainViewModel? model;
    private MainView? view;
    private Control? host;
    private bool disposed;
    private bool pendingLoad;
    private bool attached;

    /// <summary>The one display this operator has chosen, shared with every other surface.</summary>
    private readonly ViewerDisplayPreferences? display;

    public LayoutEditorSurface(
        ILayoutCatalog catalog,
        ILayoutEditorCatalog editorCatalog,
        IElementPaletteCatalog paletteCatalog,
        ILayoutEditorWriter writer,
        ICurrentLayoutContext layout,
        EditorMode startingMode = EditorMode.LayoutEditor,
        ILayoutSessionLock? sessionLock = null,
        Func<string>? editNotice = null,
        Func<Task>? run = null,
        ViewerDisplayPreferences? display = null)
    {
        this.catalog = catalog; this.editorCatalog = editorCatalog; this.paletteCatalog = paletteCatalog;
        this.writer = writer; this.layout = layout; this.startingMode = startingMode; this.sessionLock = sessionLock;
        this.editNotice = editNotice; this.run = run; this.display = display;
        LeaseId = Guid.NewGuid();
    }

    /// <summary>The words at the foot of an edit-mode screen.</summary>
    public const string EditRunText = "Editing. Your layout is not running while you edit. Choose Run to drive again.";

    public Guid LeaseId { get; }

    /// <summary>
    /// Before a model loads, the title falls back on the starting mode so the workspace has a name
    /// immediately.
    /// </summary>
    public DesktopSurfaceView Current => new(model?.ModeLabel ?? (startingMode == EditorMode.PanelEditor ? "CTC Panel Editor" : "Layout Editor"), false);

    /// <summary>Raised when the open layout's mode changes, so the workspace can retitle itself.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The view is built once and reused; later calls return the same host, with or without the Run
    /// strip.
    /// </summary>
    public Control CreateView()
    {
        if (view is null)
        {
            view = new MainView { DataContext = model };
            view.AttachedToVisualTree += OnAttached;
            view.DetachedFromVisualTree += OnDetached;
            // Only an editor with a way to run and a notice to show gets the strip at its foot.
            var notice = run is not null ? editNotice?.Invoke() : null;
            host = !string.IsNullOrEmpty(notice) && run is not null
                ? EditRunHost(view, notice, run)
                : view;
        }
        // loads when the lease is activated, not here — building the view must not start work
        return host;
    }

    private static Control EditRunHost(MainView editor, string notice, Func<Task> run)
    {
        // Class is an extension assumed to return the control, letting styling chain onto
        // construction.
        var text = new TextBlock { Text = notice, VerticalAlignment = VerticalAlignment.Center }.Class("body");
        var ignite = new Button { Name = "EditRun", Content = "Run", VerticalAlignment = VerticalAlignment.Center }.Class("primary");
        // The returned task is not awaited, so a failing run is not observed here.
        ignite.Click += (_, _) => run();

        var strip = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 10 };
        strip.Children.Add(text);
        strip.Children.Add(ignite);
        Grid.SetColumn(ignite, 1);

        var banner = new Border { Name = "EditRunStrip", Child = strip, CornerRadius = new(0), Padding = new(14, 6) }
            .Class("notice");
        DockPanel.SetDock(banner, Dock.Bottom);

        // The banner is docked first so the editor, added last, fills the remaining space above
        // it.
        var surface = new DockPanel { Children = { banner, editor } };
        // The editing room keeps its dark stage behind the notice strip.
        surface.Bind(Panel.BackgroundProperty, surface.GetResourceObservable("RspNavy"));
        return surface;
    }

    /// <summary>
    /// Activation only marks a load as wanted; it runs now if the view is already on screen,
    /// otherwise on the next attach. Activating again reloads a fresh model.
    /// </summary>
    public Task ActivateAsync(DesktopSurfaceActivation activation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (disposed) throw new InvalidOperationException("The Layout Editor has closed. Open it again.");
        pendingLoad = true;
        if (attached) Load();
        return Task.CompletedTask;
    }

    private void OnAttached(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs args)
    {
        attached = true;
        if (pendingLoad && !disposed) Load();
    }

    private void OnDetached(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs args) => attached = false;

    /// <summary>
    /// Load runs at most once per activation: pendingLoad is cleared first, and the old model is
    /// unhooked before the fresh one is wired so a late PropertyChanged from it never refreshes the
    /// new tray or lock.
    /// </summary>
    private void Load()
    {
        pendingLoad = false;
        var previous = model;
        if (previous is not null) previous.PropertyChanged -= OnModelChanged;

        var fresh = new MainViewModel(catalog, editorCatalog, paletteCatalog, writer, layout);
        fresh.Display = display;
        fresh.Mode = startingMode;
        // The runnability check reads the canvas as it stands, so it needs the editor's own
        // coordinates to read.
        if (writer is NativeLayoutEditorWriter nativeWriter)
        {
            // The writer resolves a cell's band by scanning the fresh editor's cells on every
            // call; an unknown cell id gives null rather than throwing.
            nativeWriter.BandOfCell = cellId =>
            {
                foreach (var cell in fresh.Editor.AllCells())
                    if (cell.CellId == cellId) return cell.Band;
                return null;
            };
            // Guid.Empty stands for "no layout selected" throughout this surface, as in the tray
            // and lock refreshes.
            nativeWriter.OpenLayoutId = () => fresh.SelectedLayout?.Id ?? Guid.Empty;
            // Removing before adding keeps exactly one subscription when Load runs again on the
            // same writer.
            nativeWriter.SessionLockRefused -= OnSessionLockRefused;
            nativeWriter.SessionLockRefused += OnSessionLockRefused;
        }

        if (sessionLock is not null)
        {
            var banner = new LayoutSessionLockViewModel(sessionLock);
            fresh.SessionLock = banner;
            SessionLockReady = RefreshSessionLockAsync(fresh, banner);
        }

        if (editorCatalog is IUnplacedHardwareCatalog trayCatalog)
        {
            var tray = new UnplacedHardwareTrayViewModel(trayCatalog);
            fresh.UnplacedTray = tray;
            // First read; switching layouts re-reads it.
            TrayReady = RefreshTrayAsync(fresh, tray);
        }

        fresh.PropertyChanged += OnModelChanged;
        // The new model is published and bound before the old one is disposed, so the view never
        // holds a disposed data context.
        model = fresh;
        if (view is not null) view.DataContext = fresh;
        previous?.Dispose();
        // Raised after the swap so listeners reading Current see the new model's mode label.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static async Task RefreshTrayAsync(MainViewModel editor, UnplacedHardwareTrayViewModel tray)
    {
        // A failed catalog load is swallowed here so the tray still gets its first reading,
        // against whatever layout ended up selected.
        try { await (editor.Ready ?? Task.CompletedTask).ConfigureAwait(true); } catch { /* already on the editor's error path */ }
        await tray.RefreshAsync(editor.SelectedLayout?.Id ?? Guid.Empty).ConfigureAwait(true);
    }

    private static async Task RefreshSessionLockAsync(MainViewModel editor, LayoutSessionLockViewModel banner)
    {
        try { await (editor.Ready ?? Task.CompletedTask).ConfigureAwait(true); } catch { /* already on the editor's error path */ }
        await banner.RefreshAsync(editor.SelectedLayout?.Id ?? Guid.Empty).ConfigureAwait(true);
    }

    /// <summary>
    /// The writer may raise this off the UI thread, so the re-read is posted; by the time it runs
    /// the surface may have closed or swapped models, hence the checks inside.
    /// </summary>
    private void OnSessionLockRefused(object? sender, EventArgs e) =>
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!disposed && model?.SessionLock is { } banner)
                SessionLockReady = banner.RefreshAsync(model.SelectedLayout?.Id ?? Guid.Empty);
        });

    /// <summary>When this lease's session lock banner has its first reading — how tests wait for it.</summary>
    public Task? SessionLockReady { get; private set; }

    /// <summary>When this lease's hardware tray has its first reading — how tests wait for it.</summary>
    public Task? TrayReady { get; private set; }

    /// <summary>
    /// Ignored after disposal, since a model's late notifications could otherwise restart refreshes
    /// on a closed surface.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (disposed) return;
        if (args.PropertyName == nameof(MainViewModel.ModeLabel)) Changed?.Invoke(this, EventArgs.Empty);
        // Switching layouts re-reads the tray for the newly selected layout, replacing TrayReady
        // with the newer reading.
        if (args.PropertyName == nameof(MainViewModel.SelectedLayout)
            && sender is MainViewModel editor && editor.UnplacedTray is { } tray)
            TrayReady = tray.RefreshAsync(editor.SelectedLayout?.Id ?? Guid.Empty);
        // The session lock belongs to a layout, so switching layouts must re-read it.
        if (args.PropertyName == nameof(MainViewModel.SelectedLayout)
            && sender is MainViewModel editor2 && editor2.SessionLock is { } banner)
            SessionLockReady = banner.RefreshAsync(editor2.SelectedLayout?.Id ?? Guid.Empty);
    }

    /// <summary>When this lease's catalog load has finished — how a test knows the editor has data.</summary>
    public Task? Ready => model?.Ready;

    /// <summary>For proofs that need to drive the open editor, e.g. exercising its runnability check.</summary>
    public MainViewModel? Model => model;

    /// <summary>
    /// No state is held between reserving and committing, so commit and abort are no-ops.
    /// </summary>
    public Task<IDesktopDepartureReservation> BeginDepartureAsync(DesktopDepartureRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Departure is refused only while an authoring change is in flight; with no model loaded
        // it is always released.
        var accepted = model is not { IsAuthoringInFlight: true };
        return Task.FromResult<IDesktopDepartureReservation>(new Reservation(LeaseId, accepted));
    }

    public ValueTask DisposeAsync()
    {
        // A second dispose does nothing.
        if (disposed) return ValueTask.CompletedTask;
        disposed = true;
        // The writer's subscription is released with the surface.
        if (writer is NativeLayoutEditorWriter released)
            released.SessionLockRefused -= OnSessionLockRefused;
        if (model is not null)
        {
            model.PropertyChanged -= OnModelChanged;
            model.Dispose();
        }
        model = null;
        if (view is not null)
        {
            view.AttachedToVisualTree -= OnAttached;
            view.DetachedFromVisualTree -= OnDetached;
            view.DataContext = null;
        }
        // Clearing Changed drops every external handler so the closed surface holds no listeners
        // alive.
        Changed = null;
        return ValueTask.CompletedTask;
    }

    private sealed class Reservation : IDesktopDepartureReservation
    {
        public Reservation(Guid leaseId, bool accepted)
        {
            SourceLeaseId = leaseId;
            Disposition = accepted
                ? DesktopDepartureDisposition.Release
                : DesktopDepartureDisposition.Refuse;
            Refusal = accepted
                ? null
                : "The Layout Editor is still saving a change. Try again in a moment.";
        }

        public Guid SourceLeaseId { get; }
        public DesktopDepartureDisposition Disposition { get; }
        public string? Refusal { get; }
        public Task CommitAsync(CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return Task.CompletedTask; }
        public Task AbortAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
