/*
 * Draws scanlines, a vignette and a random dimming layer over the control's full bounds, shown
 * only while the theme provider's preferences pick the terminal style with CRT effects on.
 * Attaching to the visual tree, or changing either provider property while attached, retires the
 * current Attachment and starts a new one. Each Attachment subscribes to the providers' Changed
 * events and reads snapshots on a thread-pool task. It posts them to the UI dispatcher, where
 * ApplySnapshot checks generation and revision before changing visual state. Revision counters let
 * RefreshAsync wait for a snapshot newer than its request, and unfinished generations stay tracked
 * so DrainAsync and DisposeAsync can await them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using NorraTia.App.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Controls;

/// <summary>
/// Vintage-terminal overlay — horizontal scanlines, a vignette, and an optional subtle
/// flicker — drawn above the shell whenever the "CRT visuals" preference is on along
/// with the high-contrast interface style.
///
/// Scanline spacing and intensity, vignette intensity and flicker come from the applied
/// <see cref="CrtSettings"/>; flicker applies a random dim on a 150ms timer and is
/// controlled via <see cref="NorraTia.App.Services.CrtSettings.FlickerEnabled"/>.
/// </summary>
public sealed class CrtOverlay : Control, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Registers only the styled spacing property so that setting it schedules a redraw; tuning
    /// applied through snapshots invalidates explicitly instead.
    /// </summary>
    static CrtOverlay()
    {
        AffectsRender<CrtOverlay>(ScanlineSpacingProperty);
    }

    /// <summary>Creates a hidden overlay that never takes pointer input.</summary>
    public CrtOverlay()
    {
        // Pointer input passes through to the shell underneath the overlay.
        IsHitTestVisible = false;
        // Stays hidden until an applied snapshot enables it.
        IsVisible = false;
    }

    /// <summary>
    /// Starts at default tuning so Render and AppliedSettings have values before the first snapshot
    /// arrives.
    /// </summary>
    private CrtSettings _settings = CrtSettings.Default;
    private readonly Random _rng = new();
    private readonly object _lifetimeGate = new();
    /// <summary>
    /// Every generation created by ReplaceAttachment, kept until its Completion succeeds; faulted
    /// or still-running ones count toward MaximumAttachments.
    /// </summary>
    private readonly List<Attachment> _ownedAttachments = [];
    private DispatcherTimer? _flickerTimer;
    private bool _active;
    private double _flickerDim;
    private const int MaximumAttachments = 8;
    /// <summary>
    /// The single current generation; null while detached, after disposal, or when capacity was
    /// exhausted.
    /// </summary>
    private Attachment? _attachment;
    private bool _attached;
    private bool _disposed;
    private Exception? _lastFailure;
    /// <summary>
    /// Shared by every DisposeAsync call so they all observe the first call's outcome.
    /// </summary>
    private Task? _disposeRequest;
    private static readonly TimeSpan FlickerInterval = TimeSpan.FromMilliseconds(150);

    /// <summary>Styled scanline spacing value (default 3); changes invalidate rendering.</summary>
    public static readonly StyledProperty<double> ScanlineSpacingProperty =
        AvaloniaProperty.Register<CrtOverlay, double>(nameof(ScanlineSpacing), 3.0);
    /// <summary>Source of the interface preferences that decide whether the overlay shows.</summary>
    public static readonly StyledProperty<IInterfaceThemeProvider?> ThemeProviderProperty =
        AvaloniaProperty.Register<CrtOverlay, IInterfaceThemeProvider?>(nameof(ThemeProvider));

    /// <summary>Source of the CRT tuning applied by the overlay.</summary>
    public static readonly StyledProperty<ICrtSettingsProvider?> SettingsProviderProperty =
        AvaloniaProperty.Register<CrtOverlay, ICrtSettingsProvider?>(nameof(SettingsProvider));

    /// <summary>Styled scanline spacing value (default 3).</summary>
    public double ScanlineSpacing
    {
        get => GetValue(ScanlineSpacingProperty);
        set => SetValue(ScanlineSpacingProperty, value);
    }

    /// <summary>Whether the CRT overlay wears this preference snapshot.</summary>
    public static bool ShouldShow(InterfacePreferences preferences) =>
        preferences.InterfaceStyle == Domain.Enums.InterfaceStyle.Terminal &&
        preferences.CrtEffects;

    /// <summary>Whether the overlay runs animation for this enabled state and tuning.</summary>
    public static bool ShouldFlicker(bool active, CrtSettings settings) =>
        active && settings.FlickerEnabled && settings.FlickerIntensity > 0.0;

    /// <summary>
    /// Runs on the UI thread inside a Publication and returns false when the attachment was
    /// replaced or a newer revision was queued, so the background loop does not complete that
    /// revision.
    /// </summary>
    private bool ApplySnapshot(Attachment attachment, long revision,
        InterfacePreferences? preferences, CrtSettings settings)
    {
        VerifyAccess();
        if (!IsCurrent(attachment, revision))
        {
            return false;
        }

        // Stopping first lets ShouldFlicker decide afresh, because StartFlicker leaves an existing
        // timer untouched.
        StopFlicker();
        _settings = settings;
        _active = preferences != null && ShouldShow(preferences);
        // Clears any dim left from the previous tuning so it is not drawn with the new settings.
        _flickerDim = 0.0;
        IsVisible = _active;
        // Changed can bump the revision from another thread while state is being updated; the
        // timer then stays stopped and the newer revision reapplies everything.
        if (!IsCurrent(attachment, revision))
        {
            return false;
        }
        if (ShouldFlicker(_active, _settings))
        {
            StartFlicker();
        }
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// A no-op when a timer exists, so the control never holds more than one flicker timer.
    /// </summary>
    private void StartFlicker()
    {
        if (_flickerTimer != null)
        {
            return;
        }
        _flickerTimer = new DispatcherTimer { Interval = FlickerInterval };
        _flickerTimer.Tick += OnFlickerTick;
        _flickerTimer.Start();
    }

    private void StopFlicker()
    {
        if (_flickerTimer is not { } timer)
        {
            return;
        }
        // The field is cleared before unsubscribing, so a tick already queued from this timer
        // fails the sender check in OnFlickerTick.
        _flickerTimer = null;
        try
        {
            timer.Tick -= OnFlickerTick;
        }
        finally
        {
            // Stopping in finally halts the timer even if removing the handler throws.
            timer.Stop();
        }
    }

    private void OnFlickerTick(object? sender, EventArgs e)
    {
        // Ignores ticks from a timer that is no longer the current one.
        if (!ReferenceEquals(sender, _flickerTimer))
        {
            return;
        }
        // The timer shuts itself down once the overlay is inactive, detached or disposed.
        if (!_active || !HasCurrentAttachment)
        {
            StopFlicker();
            return;
        }
        // With FlickerIntensity 0.2 the dim falls in [0, 0.2), giving a fill alpha of at most 50
        // after the cast in Render.
        _flickerDim = _rng.NextDouble() * _settings.FlickerIntensity;
        InvalidateVisual();
    }

    /// <summary>Draws scanlines, vignette, and flicker overlay.</summary>
    public override void Render(DrawingContext context)
    {
        if (!_active)
        {
            return;
        }
        // Bounds is used only for its size; the fills below are placed in local coordinates
        // starting at the origin.
        var bounds = Bounds;

        // Scanlines: one dark 1px line at the configured intensity every scanline spacing px.
        var spacing = Math.Max(1.0, _settings.ScanlineSpacing);
        // Clamping stops out-of-range intensities from wrapping in the byte cast; 0.25 gives
        // 63.75, truncated to 63.
        var lineAlpha = (byte)Math.Clamp(_settings.ScanlineIntensity * 255.0, 0, 255);
        // An intensity of zero or below skips the scanline loop entirely.
        if (lineAlpha > 0)
        {
            var lineBrush = new SolidColorBrush(
                Color.FromArgb(lineAlpha, 0, 0, 0));
            // Spacing is floored at 1 so the loop always advances; spacing 3 on a 10px-high
            // control draws lines at y = 0, 3, 6 and 9.
            for (var y = 0.0; y < bounds.Height; y += spacing)
            {
                context.FillRectangle(lineBrush, new Rect(0, y, bounds.Width, 1));
            }
        }

        // Vignette: a circular gradient from clear centre to dark outer radius, at the configured intensity.
        var vigAlpha = (byte)Math.Clamp(_settings.VignetteIntensity * 204.0, 0, 255);
        // Intensity is scaled by 204 rather than 255, so 1.0 gives alpha 204 and 0.5 gives 102.
        if (vigAlpha > 0)
        {
            var gradient = new RadialGradientBrush
            {
                Center = RelativePoint.Center,
                GradientOrigin = RelativePoint.Center,
                RadiusX = new RelativeScalar(0.75, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.75, RelativeUnit.Relative)
            };
            // The transparent stop at 0.55 keeps the middle clear; darkening ramps up to the full
            // vignette alpha at the 0.75 relative radius.
            gradient.GradientStops.Add(new GradientStop(Colors.Transparent, 0.55));
            gradient.GradientStops.Add(
                new GradientStop(
                    Color.FromArgb(vigAlpha, 0, 0, 0), 1.0));
            context.FillRectangle(gradient, new Rect(bounds.Size));
        }

        // Drawn last, so the dim also darkens the scanlines and vignette beneath it.
        if (_flickerDim > 0.0)
        {
            var dimAlpha = (byte)Math.Clamp(_flickerDim * 255.0, 0, 255);
            context.FillRectangle(
                new SolidColorBrush(
                    Color.FromArgb(dimAlpha, 0, 0, 0)), new Rect(bounds.Size));
        }
    }
    /// <summary>Theme provider observed while the control is attached to the visual tree.</summary>
    public IInterfaceThemeProvider? ThemeProvider
    {
        get => GetValue(ThemeProviderProperty);
        set => SetValue(ThemeProviderProperty, value);
    }

    /// <summary>CRT tuning provider observed while the control is attached to the visual tree.</summary>
    public ICrtSettingsProvider? SettingsProvider
    {
        get => GetValue(SettingsProviderProperty);
        set => SetValue(SettingsProviderProperty, value);
    }

    /// <summary>Most recent failure recorded while refreshing, publishing or disposing.</summary>
    public Exception? LastFailure=>
        Volatile.Read(ref _lastFailure);

    /// <summary>Applied tuning snapshot. Reading it before the first snapshot gives default tuning.</summary>
    public CrtSettings AppliedSettings
    {
        get
        {
            VerifyAccess();
            return _settings;
        }
    }

    /// <summary>True while the flicker timer runs.</summary>
    public bool IsFlickering
    {
        get
        {
            VerifyAccess();
            return _flickerTimer != null;
        }
    }

    /// <inheritdoc/>
    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // Swapping a provider while attached starts a generation that captures the new provider;
        // while detached, the next attach picks it up.
        if ((change.Property == ThemeProviderProperty ||
             change.Property == SettingsProviderProperty) &&
            _attached && !_disposed)
        {
            ReplaceAttachment();
        }
    }

    /// <inheritdoc/>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Set before ReplaceAttachment, which returns early when the control is not attached.
        _attached = true;
        if (!_disposed)
        {
            ReplaceAttachment();
        }
    }

    /// <inheritdoc/>
    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Cleared first so IsCurrent rejects publications already queued for the retiring
        // generation.
        _attached = false;
        try
        {
            RetireAttachment();
        }
        finally
        {
            // The base handler runs even if retiring throws.
            base.OnDetachedFromVisualTree(e);
        }
    }

    /// <summary>Wait until the current attached scope has applied a fresh snapshot.</summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Attachment? attachment;
        lock (_lifetimeGate)
        {
            // Disposal is checked under the same lock that guards the attachment read.
            ObjectDisposedException.ThrowIf(_disposed, this);
            attachment = _attachment;
        }
        if (attachment != null)
        {
            // Completes once a revision at least as new as this request has been applied, or
            // faults with that revision's read or dispatch error.
            return attachment.RefreshAsync(cancellationToken);
        }
        // With no current generation, the last recorded failure, such as exhausted capacity, is
        // surfaced; otherwise the call completes at once.
        var failure = LastFailure;
        return failure == null ? Task.CompletedTask : Task.FromException(failure);
    }

    /// <summary>
    /// Drain all retired callback generations. Live controls also have a
    /// <see cref="IAsyncDisposable"/> owner shutdown path.
    /// </summary>
    public Task DrainAsync(CancellationToken cancellationToken = default)
    {
        Task[] attachments;
        lock (_lifetimeGate)
        {
            // Completion tasks are copied under the lock so the list can change while they are
            // awaited.
            attachments =
                _ownedAttachments.Select(item => item.Completion).ToArray();
        }
        // WhenAll faults if any generation faulted; the token cancels only this wait, not the
        // generations.
        return Task.WhenAll(attachments).WaitAsync(cancellationToken);
    }

    /// <summary>Retire this control's binding scope and effect timer. Idempotent.</summary>
    public void Dispose()
    {
        // Must run on the UI thread, because RetireAttachment changes visual state.
        VerifyAccess();
        lock (_lifetimeGate)
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set under the lock so background IsCurrent checks stop accepting
            // snapshots.
            _disposed = true;
        }
        RetireAttachment();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Retires on the UI owner, revokes callbacks, and drains retained refresh work.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource request;
        lock (_lifetimeGate)
        {
            // A repeated call returns the first request's task instead of disposing again.
            if (_disposeRequest != null)
            {
                return new ValueTask(_disposeRequest);
            }
            // Asynchronous continuations keep awaiting callers from running inline on the thread
            // that completes the request.
            request = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeRequest = request.Task;
        }
        // The request task carries the outcome, so the returned task is not awaited here.
        _ = CompleteDisposeAsync(request);
        return new ValueTask(request.Task);
    }

    private async Task CompleteDisposeAsync(TaskCompletionSource request)
    {
        Exception? failure = null;
        try
        {
            // Dispose is posted to the UI dispatcher because it calls VerifyAccess and may be
            // reached from any thread.
            await UiDispatch.PostTracked(Dispose).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            failure = error;
            RecordFailure(error);
        }
        var disposed = false;
        lock (_lifetimeGate)
        {
            disposed = _disposed;
        }
        // Draining runs only when Dispose actually took effect; if posting failed, the control is
        // still live and only the post error is reported.
        if (disposed)
        {
            try
            {
                await DrainAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // A drain failure is merged with any post failure so neither is lost.
                failure = Combine(failure, error);
            }
        }
        if (failure == null)
        {
            request.TrySetResult();
        }
        else
        {
            request.TrySetException(failure);
        }
    }

    private void ReplaceAttachment()
    {
        VerifyAccess();
        // The old generation is retired first so it cannot apply snapshots once its replacement
        // exists.
        RetireAttachment();
        if (!_attached || _disposed)
        {
            return;
        }
        // Styled properties are read on the UI thread before taking the lock.
        var theme = ThemeProvider;
        var settings = SettingsProvider;
        Attachment created;
        lock (_lifetimeGate)
        {
            // Generations that finished cleanly are dropped; faulted or still
            // draining ones stay tracked and count against the capacity.
            _ownedAttachments.RemoveAll(
                item => item.Completion.IsCompletedSuccessfully);
            // With eight unfinished generations tracked, no new one is created and the overlay
            // stays hidden with the failure recorded.
            if (_ownedAttachments.Count >= MaximumAttachments)
            {
                RecordFailure(
                    new InvalidOperationException(
                        "CRT attachment cleanup capacity is exhausted."));
                return;
            }
            // Guards against a generation created between the retire above and this lock.
            if (_attachment != null)
            {
                return;
            }
            created = new Attachment(this, theme, settings);
            _attachment = created;
            _ownedAttachments.Add(created);
        }
        // Started outside the lock because it queues background work.
        created.Start();
    }

    private void RetireAttachment()
    {
        VerifyAccess();
        lock (_lifetimeGate)
        {
            var attachment = _attachment;
            _attachment = null;
            // Retiring under _lifetimeGate takes the attachment's lock second, the same order
            // IsCurrent uses.
            attachment?.Retire();
        }
        // Visual state is reset so a detached or disposed control draws nothing and runs no timer.
        StopFlicker();
        _active = false;
        _flickerDim = 0.0;
        IsVisible = false;
        InvalidateVisual();
    }

    private bool IsCurrent(Attachment attachment, long revision)
    {
        lock (_lifetimeGate)
        {
            // A snapshot counts only if the control is live and attached, the generation is still
            // current, and no newer revision has been requested.
            return !_disposed && _attached &&
                   ReferenceEquals(_attachment, attachment) &&
                   attachment.IsCurrent(revision);
        }
    }

    private bool HasCurrentAttachment
    {
        get
        {
            lock (_lifetimeGate)
            {
                return !_disposed && _attached && _attachment != null;
            }
        }
    }

    private void RecordFailure(Exception error)
    {
        Volatile.Write(ref _lastFailure, error);
    }

    private static Exception Combine(Exception? first, Exception second)
    {
        // The same exception is never wrapped with itself; two distinct ones become an
        // AggregateException.
        return first is null || ReferenceEquals(first, second)
            ? second
            : new AggregateException(first, second);
    }

    /// <summary>
    /// One provider-subscription generation: a background loop reads snapshots per revision and
    /// reports which revisions were applied.
    /// </summary>
    private sealed class Attachment
    {
        private readonly object _gate = new();
        /// <summary>
        /// Completes when RunAsync exits, faulting if the loop or unsubscription failed.
        /// </summary>
        private readonly TaskCompletionSource _completion = NewSignal();
        /// <summary>
        /// Wakes the loop when the revision rises; replaced each time the loop goes idle.
        /// </summary>
        private TaskCompletionSource _signal = NewSignal();
        /// <summary>
        /// Wakes revision waiters; replaced each time a revision completes.
        /// </summary>
        private TaskCompletionSource _progress = NewSignal();
        private readonly CrtOverlay _owner;
        private readonly IInterfaceThemeProvider? _theme;
        private readonly ICrtSettingsProvider? _settings;
        /// <summary>
        /// Starting at 1 while the loop's processed count starts at 0 makes the loop read once
        /// right away.
        /// </summary>
        private long _revision = 1;
        private long _completedRevision;
        private bool _retired;
        private Exception? _readFailure;

        /// <summary>Captures the providers observed by one attachment generation.</summary>
        public Attachment(
            CrtOverlay owner,
            IInterfaceThemeProvider? theme,
            ICrtSettingsProvider? settings)
        {
            _owner = owner;
            _theme = theme;
            _settings = settings;
        }

        internal Task Completion => _completion.Task;

        internal void Start()
        {
            // Subscription and provider reads run on the thread pool, not the UI thread.
            _ = Task.Run(RunAsync);
        }

        internal bool IsCurrent(long revision)
        {
            lock (_gate)
            {
                return !_retired && _revision == revision;
            }
        }

        internal void Retire()
        {
            lock (_gate)
            {
                _retired = true;
                // Completing both signals wakes the loop and every waiter so they observe
                // retirement.
                _ = _signal.TrySetResult();
                _ = _progress.TrySetResult();
            }
        }

        internal Task RefreshAsync(CancellationToken cancellationToken)
        {
            long revision;
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_retired, _owner);
                // Bumping the revision forces a fresh read even when no provider changed; revision
                // 4 becomes 5 and this caller waits until revision 5 completes.
                revision = ++_revision;
                _ = _signal.TrySetResult();
            }
            return WaitForRevisionAsync(revision, cancellationToken);
        }

        private async Task WaitForRevisionAsync(long revision, CancellationToken cancellationToken)
        {
            while (true)
            {
                Task progress;
                lock (_gate)
                {
                    ObjectDisposedException.ThrowIf(_retired, _owner);
                    // A completed revision at or past the request finishes the wait, rethrowing
                    // that revision's read or dispatch error if it recorded one.
                    if (_completedRevision >= revision)
                    {
                        if (_readFailure != null)
                        {
                            throw _readFailure;
                        }
                        return;
                    }
                    // The current progress task is captured under the lock, then awaited outside
                    // it; each completion replaces it, so the loop rechecks.
                    progress = _progress.Task;
                }
                await progress.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// May be raised on any thread; each raise requests another read.
        /// </summary>
        private void Changed(object? sender, EventArgs args)
        {
            lock (_gate)
            {
                if (_retired)
                {
                    return;
                }
                _revision++;
                _ = _signal.TrySetResult();
            }
        }

        private async Task RunAsync()
        {
            Exception? failure = null;
            var themeAttempted = false;
            var settingsAttempted = false;
            try
            {
                if (_theme != null)
                {
                    // The flag is set before subscribing so the finally block still attempts to
                    // unsubscribe if subscribing throws.
                    themeAttempted = true;
                    _theme.Changed += Changed;
                }
                if (_settings != null)
                {
                    settingsAttempted = true;
                    _settings.Changed += Changed;
                }
                var processed = 0L;
                while (true)
                {
                    Task? wait = null;
                    long revision;
                    lock (_gate)
                    {
                        if (_retired)
                        {
                            return;
                        }
                        revision = _revision;
                        // Nothing new to read: a fresh signal is installed under the lock, so a
                        // Changed arriving after this point completes the signal being awaited.
                        if (processed == revision)
                        {
                            _signal = NewSignal();
                            wait = _signal.Task;
                        }
                    }
                    if (wait != null)
                    {
                        await wait.ConfigureAwait(false);
                        continue;
                    }
                    // Recorded before reading, so a change during the read raises the revision
                    // again and triggers another pass.
                    processed = revision;

                    // Read provider snapshots off the UI thread; apply their
                    // results on the UI dispatcher.
                    InterfacePreferences? preferences;
                    CrtSettings tuning;
                    try
                    {
                        preferences = _theme?.Current;
                        // Tuning is clamped, or falls back to the defaults when no settings
                        // provider is set.
                        tuning = _settings?.Current.Clamped() ?? CrtSettings.Default;
                    }
                    catch (Exception error)
                    {
                        _owner.RecordFailure(error);
                        // A read error completes the revision with that error, so its waiters
                        // fault while the loop keeps running.
                        CompleteRevision(revision, error);
                        continue;
                    }
                    if (!IsCurrent(revision))
                    {
                        // The generation changed while this one was reading.
                        // The newer revision remains queued and is processed next.
                        continue;
                    }

                    // If posting throws, revoke the publication and wait for any
                    // invocation already running before failing.
                    var applied = false;
                    // The closure records whether ApplySnapshot accepted the snapshot; the flag is
                    // read only after the dispatch task finishes.
                    var publication = new Publication(() =>
                    {
                        applied = _owner.ApplySnapshot(this, revision, preferences, tuning);
                    });
                    Task dispatch;
                    try
                    {
                        dispatch = UiDispatch.PostTracked(publication.Invoke);
                    }
                    catch (Exception error)
                    {
                        await publication.RevokeAndDrainAsync().ConfigureAwait(false);
                        // Throwing leaves the loop, so the finally block retires this generation
                        // and faults its completion.
                        throw new InvalidOperationException(
                            "CRT UI dispatch returned no ownership receipt.", error);
                    }
                    try
                    {
                        await dispatch.ConfigureAwait(false);
                    }
                    catch (Exception error)
                    {
                        _owner.RecordFailure(error);
                        // A dispatch error fails only this revision; the loop goes on with later
                        // ones.
                        CompleteRevision(revision, error);
                        continue;
                    }
                    // A rejected, stale snapshot completes nothing; the newer revision is picked
                    // up on the next pass.
                    if (applied)
                    {
                        CompleteRevision(revision, null);
                    }
                }
            }
            catch (Exception error)
            {
                failure = error;
                _owner.RecordFailure(error);
            }
            finally
            {
                // Retiring first stops Changed from raising revisions and releases any waiters
                // before the handlers are removed.
                Retire();
                if (themeAttempted)
                {
                    try
                    {
                        _theme!.Changed -= Changed;
                    }
                    catch (Exception error)
                    {
                        failure = Combine(failure, error);
                    }
                }
                if (settingsAttempted)
                {
                    try
                    {
                        _settings!.Changed -= Changed;
                    }
                    catch (Exception error)
                    {
                        failure = Combine(failure, error);
                    }
                }
                // Success here lets ReplaceAttachment drop this generation from the owner's
                // tracked list.
                if (failure == null)
                {
                    _ = _completion.TrySetResult();
                }
                else
                {
                    // Keep the failure reportable after the attachment is replaced.
                    _owner.RecordFailure(failure);
                    _ = _completion.TrySetException(failure);
                }
            }
        }

        private void CompleteRevision(long revision, Exception? error)
        {
            lock (_gate)
            {
                // Ignored once a newer revision exists; revision 3 finishing after Changed raised
                // the count to 4 leaves waiters for 4 still waiting.
                if (_retired || revision != _revision)
                {
                    return;
                }
                _completedRevision = revision;
                _readFailure = error;
                var previous = _progress;
                _progress = NewSignal();
                _ = previous.TrySetResult();
            }
        }

        /// <summary>
        /// Asynchronous continuations keep woken waiters from running inside the lock held while
        /// completing.
        /// </summary>
        private static TaskCompletionSource NewSignal() =>
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        // Runs a snapshot publication at most once; a failed post can revoke it
        // and wait for an invocation that is already running.
        private sealed class Publication
        {
            private readonly object _gate = new();
            private readonly Action _action;
            private readonly TaskCompletionSource _drained = NewSignal();
            private bool _revoked;
            private bool _running;

            public Publication(Action action) => _action = action;

            internal void Invoke()
            {
                lock (_gate)
                {
                    // A second call, or a call after revocation, does nothing, so the action runs
                    // at most once.
                    if (_revoked || _running || _drained.Task.IsCompleted)
                    {
                        return;
                    }
                    _running = true;
                }
                try
                {
                    _action();
                }
                finally
                {
                    lock (_gate)
                    {
                        _running = false;
                        // Completing here marks the publication as finished, which unblocks a
                        // concurrent RevokeAndDrainAsync.
                        _ = _drained.TrySetResult();
                    }
                }
            }

            internal Task RevokeAndDrainAsync()
            {
                lock (_gate)
                {
                    _revoked = true;
                    // When no invocation is running, the task completes at once; otherwise it
                    // completes when that invocation finishes.
                    if (!_running)
                    {
                        _ = _drained.TrySetResult();
                    }
                    return _drained.Task;
                }
            }
        }
    }
}
