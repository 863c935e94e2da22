/*
 * Implements the realtime session contract with no behaviour, nested in the console view model. It
 * reports a fixed disconnected, empty state, discards event subscriptions, and completes every
 * call at once without using its arguments.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels
{
    public sealed partial class OpsOperateConsoleViewModel : ViewModelBase, IDisposable, IAsyncNavigationGuard
    {
        private sealed class NullRealtime : IOpsSessionRealtime, IAsyncDisposable
        {
            /// <summary>
            /// These values are fixed, so even after ConnectAsync reports success the state still
            /// reads Disconnected and the layout stays Empty.
            /// </summary>
            public OpsConnectionState State => OpsConnectionState.Disconnected;
            public OpsLayoutState LayoutState => OpsLayoutState.Empty;

            /// <summary>
            /// The empty accessors store no handler, so none of the three events is ever raised and
            /// removing a handler that was never added is harmless.
            /// </summary>
            public event EventHandler<OpsConnectionState>? StateChanged
            {
                add { }
                remove { }
            }

            public event EventHandler<OpsSessionActivity>? ActivityReceived
            {
                add { }
                remove { }
            }

            public event EventHandler<OpsLayoutState>? StateReceived
            {
                add { }
                remove { }
            }

            /// <summary>
            /// Returns a success result, so callers that branch on the result take their success
            /// path even though nothing connects.
            /// </summary>
            public Task<OpsSessionActionResult> ConnectAsync(
                Guid sessionId, AuthorityLevel authority, CancellationToken ct = default) =>
                Task.FromResult(OpsSessionActionResult.Ok());

            public Task<OpsSessionActionResult> LeaveAsync(
                CancellationToken ct = default) =>
                Task.FromResult(OpsSessionActionResult.Ok());

            /// <summary>
            /// Command methods finish synchronously with a completed task and send nothing.
            /// </summary>
            public Task ThrowTurnoutAsync(Guid n, TurnoutPosition p, CancellationToken ct = default) =>
                Task.CompletedTask;

            public Task AlignTurntableAsync(Guid n, int positionIndex, CancellationToken ct = default) =>
                Task.CompletedTask;

            public Task SetThrottleAsync(Guid t, int s, Direction d, CancellationToken ct = default) =>
                Task.CompletedTask;

            public Task<OpsSessionActionResult> SetFunctionAsync(Guid t, int f, bool on, CancellationToken ct = default) =>
                Task.FromResult(OpsSessionActionResult.Ok());

            public Task EmergencyStopAsync(Guid? t, CancellationToken ct = default) => Task.CompletedTask;
            public Task RequestStateAsync(CancellationToken ct = default) => Task.CompletedTask;

            /// <summary>
            /// Holds no resources, so disposal completes at once and can be repeated.
            /// </summary>
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }
}
