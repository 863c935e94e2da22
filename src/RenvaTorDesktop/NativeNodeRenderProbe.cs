/*
 * Measures how fast the GPU-backed Skia renderer draws a fixed animated scene by attaching a
 * temporary custom composition visual to a host element. MeasureAsync admits one run at a time,
 * attaches the visual on the UI thread, and waits up to ten seconds for the handler's report. On
 * the render thread, the handler draws each frame into an offscreen 512×512 surface and times only
 * the drawing and flush. After the wait the run is stopped and the visual detached. Failures other
 * than cancellation become a report with a reason code instead of an exception.
 */
namespace RenvaTor.Desktop
{
    using System;
    using System.Diagnostics;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Avalonia;
    using Avalonia.Media;
    using Avalonia.Rendering.Composition;
    using Avalonia.Skia;
    using Avalonia.Threading;
    using RenvaTor.Presentation.Hosting;
    using RenvaTor.Runtime.Contracts;
    using SkiaSharp;

    /// <summary>
    /// Owns the temporary animated Skia visual used by the explicit native render benchmark. Frames remain on Avalonia's
    /// render thread; only the compositor attachment and timing result cross through the UI and completion primitives.
    /// </summary>
    public sealed class NativeNodeRenderProbe
    {
        internal const int Frames = 60;
        internal const int SurfaceSize = 512;
        internal static readonly TimeSpan NotRenderingAfter = TimeSpan.FromSeconds(10);

        readonly Visual host;
        /// <summary>
        /// Only one measurement runs at a time, so two probes never compete for the host's single
        /// child-visual slot.
        /// </summary>
        readonly SemaphoreSlim one = new SemaphoreSlim(1, 1);

        public NativeNodeRenderProbe(Visual host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>Runs one native render measurement at a time and reports its frame rate or a structured failure reason.</summary>
        public async Task<NodeRenderReport> MeasureAsync(CancellationToken cancellationToken)
        {
            // Cancellation while waiting here throws before the try, so the finally block never
            // releases a slot that was not taken.
            await one.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var handler = new Handler();
                var visual = await Dispatcher.UIThread.InvokeAsync(() => Attach(handler), DispatcherPriority.Background, cancellationToken);
                // Null means the host has no compositor or already has a child visual; an existing
                // child visual is left in place.
                if (visual == null)
                {
                    return new NodeRenderReport(default, 0, null, "renderer_unavailable");
                }
                NodeRenderReport report;
                Exception failure = null;
                try
                {
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        linked.CancelAfter(NotRenderingAfter);
                        try
                        {
                            report = await handler.Completed.WaitAsync(linked.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                            // Frames drawn before the timeout still yield a rate; if there are
                            // none, the display is treated as not rendering.
                            report = handler.Partial()
                                ?? new NodeRenderReport(default, 0, null, "display_not_rendering");
                        }
                    }
                }
                catch (Exception ex)
                {
                    report = null;
                    failure = ex;
                }
                // Stopping first makes further render and animation callbacks return at once,
                // before the detach is queued.
                handler.Stop();
                // This call takes no caller token, so the visual is removed even after
                // cancellation.
                await Dispatcher.UIThread.InvokeAsync(() => Detach(visual), DispatcherPriority.Background);
                if (failure != null)
                {
                    // Rethrowing keeps the original stack. A cancellation then passes through the
                    // outer filter unchanged, while any other exception becomes probe_faulted.
                    ExceptionDispatchInfo.Capture(failure).Throw();
                }
                return report;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                RuntimeDiagnostics.Trace("node render probe failed: " + ex.GetType().Name);
                return new NodeRenderReport(default, 0, null, "probe_faulted");
            }
            finally
            {
                one.Release();
            }
        }

        CompositionCustomVisual Attach(Handler handler)
        {
            var compositor = ElementComposition.GetElementVisual(host)?.Compositor;
            if (compositor == null || ElementComposition.GetElementChildVisual(host) != null)
            {
                return null;
            }
            var visual = compositor.CreateCustomVisual(handler);
            visual.Size = new Vector(1, 1);
            ElementComposition.SetElementChildVisual(host, visual);
            // Start begins the handler's invalidate and animation-frame loop on the render thread.
            visual.SendHandlerMessage(Handler.Start);
            return visual;
        }

        void Detach(CompositionCustomVisual visual)
        {
            // If the run had not completed, End finishes it with partial results; otherwise
            // TrySetResult makes this a no-op.
            visual.SendHandlerMessage(Handler.End);
            // The slot is cleared only if it still holds this probe's visual.
            if (ElementComposition.GetElementChildVisual(host) == visual)
            {
                ElementComposition.SetElementChildVisual(host, null);
            }
        }

        sealed class Handler : CompositionCustomVisualHandler
        {
            /// <summary>
            /// These are message sentinels, compared by reference in OnMessage.
            /// </summary>
            internal static readonly object Start = new object();
            internal static readonly object End = new object();

            readonly TaskCompletionSource<NodeRenderReport> completion =
                new TaskCompletionSource<NodeRenderReport>(TaskCreationOptions.RunContinuationsAsynchronously);
            SKSurface surface;
            string backend;
            /// <summary>
            /// Accumulated Stopwatch ticks spent drawing and flushing, summed across all frames.
            /// </summary>
            long busy;
            int frames;
            /// <summary>
            /// Written by the caller's thread through Stop and read on the render thread.
            /// </summary>
            volatile bool stopped;

            internal Task<NodeRenderReport> Completed { get { return completion.Task; } }

            internal void Stop()
            {
                stopped = true;
            }

            // Project the frames observed so far; the caller supplies the structured not-rendering reason.
            internal NodeRenderReport Partial()
            {
                // The reads are atomic because Partial also runs off the render thread. The rate
                // is frames over busy seconds: 60 frames taking ticks worth 0.25 s gives 240 fps.
                // Wall time between frames is not counted.
                var observed = Volatile.Read(ref frames);
                var elapsed = Interlocked.Read(ref busy);
                return observed > 0 && elapsed > 0
                    ? new NodeRenderReport(
                        observed / (elapsed / (double)Stopwatch.Frequency), observed, backend, null)
                    : null;
            }

            public override void OnMessage(object message)
            {
                if (message == End)
                {
                    stopped = true;
                    Finish(Partial()
                        ?? new NodeRenderReport(default, 0, backend, "display_not_rendering"));
                    return;
                }
                if (message != Start)
                {
                    return;
                }
                // Invalidating and registering for the next animation frame starts a loop that
                // OnAnimationFrameUpdate keeps going.
                Invalidate();
                RegisterForNextAnimationFrameUpdate();
            }

            public override void OnAnimationFrameUpdate()
            {
                // Once the run is stopped or completed, the loop ends because nothing
                // re-registers.
                if (stopped || completion.Task.IsCompleted)
                {
                    return;
                }
                Invalidate();
                RegisterForNextAnimationFrameUpdate();
            }

            public override void OnRender(ImmediateDrawingContext drawingContext)
            {
                if (stopped || completion.Task.IsCompleted)
                {
                    return;
                }
                try
                {
                    // Without a Skia lease feature there is no Skia drawing to measure.
                    var feature = drawingContext.TryGetFeature(typeof(ISkiaSharpApiLeaseFeature)) as ISkiaSharpApiLeaseFeature;
                    if (feature == null)
                    {
                        Finish(new NodeRenderReport(default, 0, null, "renderer_unavailable"));
                        return;
                    }
                    using (var lease = feature.Lease())
                    {
                        var context = lease.GrContext;
                        // A null GrContext means no GPU context is available, so no GPU-backed
                        // surface can be created.
                        if (context == null)
                        {
                            Finish(new NodeRenderReport(default, 0, null, "gpu_context_unavailable"));
                            return;
                        }
                        if (backend == null)
                        {
                            // The backend name is captured once on the first frame and carried
                            // into every later report.
                            backend = context.Backend switch
                            {
                                GRBackend.Metal => "Metal",
                                GRBackend.OpenGL => "OpenGL",
                                GRBackend.Vulkan => "Vulkan",
                                GRBackend.Direct3D => "Direct3D",
                                _ => context.Backend.ToString()
                            };
                        }
                        if (surface == null)
                        {
                            // The surface is created once and reused for all frames. The true
                            // argument marks it as budgeted in the GPU context's resource cache.
                            surface = SKSurface.Create(
                                context,
                                true,
                                new SKImageInfo(SurfaceSize, SurfaceSize, SKColorType.Rgba8888, SKAlphaType.Premul));
                        }
                        if (surface == null)
                        {
                            Finish(new NodeRenderReport(default, 0, backend, "renderer_unavailable"));
                            return;
                        }
                        var start = Stopwatch.GetTimestamp();
                        DrawScene(surface.Canvas, frames);
                        // Flushing with submit and synchronous both set waits for the GPU, so the
                        // measured interval covers GPU execution, not just command recording.
                        surface.Flush(true, true);
                        Interlocked.Add(ref busy, Stopwatch.GetTimestamp() - start);
                        // After the 60th frame the rate is reported. If busy ticks were zero,
                        // Partial would return null and the run is reported as probe_faulted.
                        if (Interlocked.Increment(ref frames) >= Frames)
                        {
                            Finish(Partial()
                                ?? new NodeRenderReport(default, 0, backend, "probe_faulted"));
                        }
                    }
                }
                catch (Exception ex)
                {
                    RuntimeDiagnostics.Trace("node render probe frame failed: " + ex.GetType().Name);
                    // An exception in any frame ends the run, and later frames are skipped because
                    // the task is already completed.
                    Finish(new NodeRenderReport(default, 0, backend, "probe_faulted"));
                }
            }

            void Finish(NodeRenderReport report)
            {
                // Releases the surface. TrySetResult keeps the first report when several paths
                // call Finish.
                surface?.Dispose();
                surface = null;
                completion.TrySetResult(report);
            }

            static void DrawScene(SKCanvas canvas, int frame)
            {
                // The scene depends only on the frame index, so every run draws the same workload.
                canvas.Clear(new SKColor(18, 22, 30));
                using var paint = new SKPaint { IsAntialias = true };
                paint.Shader = SKShader.CreateLinearGradient(
                    new SKPoint(0, 0),
                    new SKPoint(SurfaceSize, SurfaceSize),
                    new[] { new SKColor(40, 70, 120), new SKColor(160, 90, 40) },
                    SKShaderTileMode.Clamp);
                canvas.DrawRect(0, 0, SurfaceSize, SurfaceSize, paint);
                using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
                for (var i = 0; i < 240; i++)
                {
                    canvas.Save();
                    // The multipliers scatter the 240 shapes across the surface. For example, i =
                    // 10 sits at (370, 398), since 910 mod 512 is 398. Each shape turns 3 degrees
                    // per frame.
                    canvas.Translate(i * 37 % SurfaceSize, i * 91 % SurfaceSize);
                    canvas.RotateDegrees((i * 7 + frame * 3) % 360);
                    // The byte casts wrap: i = 20 gives red 260, which wraps to 4. Alpha 140 keeps
                    // the shapes translucent so they blend.
                    fill.Color = new SKColor((byte)(i * 13), (byte)(i * 29), (byte)(i * 47), 140);
                    canvas.DrawRoundRect(-24, -12, 48, 24, 6, 6, fill);
                    canvas.Restore();
                }
                using var stroke = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 3,
                    Color = new SKColor(230, 220, 200, 200)
                };
                using var path = new SKPath();
                for (var i = 0; i < Frames; i++)
                {
                    path.Reset();
                    // Sixty strokes spaced 8.5 px apart shift down by frame mod 8, so the pattern
                    // repeats every eight frames.
                    var offset = i * 8.5f + frame % 8;
                    path.MoveTo(0, offset);
                    // Control points at one and two thirds of the 512 width, set 40 px either side
                    // of the baseline, bend each stroke into an S shape.
                    path.CubicTo(170.66667f, offset - 40, 341.33334f, offset + 40, 512, offset);
                    canvas.DrawPath(path, stroke);
                }
            }
        }
    }
}
