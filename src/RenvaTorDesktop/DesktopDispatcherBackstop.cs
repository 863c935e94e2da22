namespace RenvaTor.Desktop
{
    using System;
    using Avalonia.Controls;
    using Avalonia.Threading;
    using RenvaTor.Presentation.Hosting;

    /// <summary>
    /// Contains a fault that surfaced on the interface thread from unawaited work so Avalonia cannot take the process.
    /// Handling the event here keeps the thread serving input and reports an ordinary failure to the operator.
    /// </summary>
    internal static class DesktopDispatcherBackstop
    {
        /// <summary>Trace tag carried by every containment record for support search.</summary>
        internal const string TracePrefix = "unhandled interface-thread exception contained; the head continues";

        internal static string Describe(Exception error)
        {
            // A null exception still yields an operator message, so the notice never shows a blank
            // or a null reference.
            return error == null
                ? "Something failed on the interface thread. The app kept running."
                : "Something failed and the app kept running: " + error.GetType().Name + " — " + error.Message;
        }

        /// <summary>Handles UI-thread faults and returns a receipt that removes the handler.</summary>
        internal static IDisposable Install(Dispatcher dispatcher, Func<Action<string>> notice = null)
        {
            ArgumentNullException.ThrowIfNull(dispatcher, nameof(dispatcher));
            DispatcherUnhandledExceptionEventHandler handler = (sender, args) =>
            {
                // Marking the fault handled before tracing or notifying means a failing trace or
                // notice cannot undo the containment.
                args.Handled = true;
                try
                {
                    RuntimeDiagnostics.Trace(
                        TracePrefix + ": " + args.Exception.GetType().Name + ": " + args.Exception.Message);
                }
                catch
                {
                }
                try
                {
                    // The notice factory is called per fault, so it can return null or a different
                    // sink as the window changes; null skips the notice.
                    var present = notice?.Invoke();
                    present?.Invoke(Describe(args.Exception));
                }
                catch
                {
                }
            };
            dispatcher.UnhandledException += handler;
            return new Receipt(dispatcher, handler);
        }

        sealed class Receipt : IDisposable
        {
            readonly Dispatcher dispatcher;
            readonly DispatcherUnhandledExceptionEventHandler handler;
            bool removed;

            public Receipt(Dispatcher dispatcher, DispatcherUnhandledExceptionEventHandler handler)
            {
                this.dispatcher = dispatcher;
                this.handler = handler;
            }

            public void Dispose()
            {
                // Dispose is idempotent, so a second call never removes the handler twice.
                if (removed)
                {
                    return;
                }
                removed = true;
                dispatcher.UnhandledException -= handler;
            }
        }
    }
}
