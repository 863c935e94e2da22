/*
 * Turns the session client's native simulation context into a cached desktop scope, layout
 * selection and operating style, which are read through three interfaces. Every getter first calls
 * Capture. Under one lock, Capture compares the current context and account observation with the
 * last ones seen and rebuilds the cached values only when something differs. Client change events
 * re-capture and then raise Changed. Disposing unsubscribes, clears the cache and turns later
 * captures into no-ops.
 */
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using System.Runtime.CompilerServices;

namespace NorraTia.App.Navigation;

/// <summary>
/// Derives the desktop scope, layout and operating style from the backend's
/// native simulation context. A context counts only while it belongs to the
/// current connected account.
/// </summary>
public sealed class DesktopNativeSelectionScope : IDesktopScopeSource, ICurrentLayoutContext, ILayoutOperatingStyleContext, IDisposable
{
    private readonly ISimulationSessionClient client;
    private NativeSimulationContext? last;
    private UserAccountObservation? lastAccount;
    private DesktopScope? scope;
    private LayoutSelection? layout;
    private string? operatingStyle;
    private bool disposed;
    private readonly object gate = new();
    private sealed record Mapping(DesktopScope Scope, LayoutSelection Layout);
    /// <summary>
    /// Weakly keyed by context instance, so one context object keeps yielding the same Scope and
    /// Layout objects, and its entry goes away once the context is collected.
    /// </summary>
    private readonly ConditionalWeakTable<NativeSimulationContext, Mapping> mappings = new();

    public DesktopNativeSelectionScope(ISimulationSessionClient client)
    {
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        client.Changed += OnChanged;
    }

    public DesktopScope Current => TryCapture(out var value) ? value : throw new DesktopScopeUnavailableException();

    LayoutSelection? ICurrentLayoutContext.Current
    {
        get
        {
            Capture();
            lock (gate)
                return layout;
        }
    }

    public bool HasSelection
    {
        get
        {
            Capture();
            lock (gate)
                return layout is not null;
        }
    }

    public string? OperatingStyle
    {
        get
        {
            Capture();
            lock (gate)
                return operatingStyle;
        }
    }

    public event EventHandler? Changed;

    public bool TryCapture([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DesktopScope? value)
    {
        Capture();
        lock (gate)
        {
            value = scope;
            return value is not null;
        }
    }

    private void Capture()
    {
        lock (gate)
        {
            if (disposed)
                return;
            var native = client.SimulationContext;
            var account = client.AccountObservation;
            // A context whose account snapshot or runtime instance differs from the observation,
            // or that arrives while the account is disconnected, is treated as absent.
            if (native is not null && (native.Account != account.Snapshot || native.RuntimeInstanceId != account.RuntimeInstanceId || !account.IsConnected))
                native = null;
            // Nothing is rebuilt when the filtered context (compared with ==) and the account's
            // snapshot, runtime instance and connection state all equal the last capture.
            if (native == last &&
                account.Snapshot == lastAccount?.Snapshot &&
                account.RuntimeInstanceId == lastAccount?.RuntimeInstanceId &&
                account.IsConnected == lastAccount?.IsConnected)
                return;
            last = native;
            lastAccount = account;
            var value = native is null ? null : mappings.GetValue(native, value => new Mapping(
                new DesktopScope(value.Revision, value.RuntimeInstanceId, value.LayoutId, value.Account.Revision),
                new LayoutSelection(value.LayoutId, value.LayoutName)));
            scope = value?.Scope;
            layout = value?.Layout;
            operatingStyle = native is null ? null : LayoutOperatingStyleProtocol.Resolve(native.OperatingStyle);
            // With no usable context, a connected account with a runtime instance still gets a
            // layout-less scope if it operates locally or is unclaimed with revision above zero.
            // The account revision fills both revision slots.
            if (value == null && account is not null && account.IsConnected && account.RuntimeInstanceId is { } accountRuntime &&
                (UserAccountOperating.OperatesLocally(account.Snapshot) ||
                account.Snapshot is { Status: UserAccountStatus.Unclaimed, Revision: > 0 }))
                scope = new DesktopScope(account.Snapshot.Revision, accountRuntime, null, account.Snapshot.Revision);
        }
    }

    private void OnChanged(object? sender, EventArgs args)
    {
        // Capturing before raising keeps the cache current for handlers, and the disposed check
        // under the lock stops events after Dispose.
        Capture();
        lock (gate)
            if (!disposed)
                Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Selection is read-only here: both mutators always throw.
    /// </summary>
    public void Select(Guid layoutId, string layoutName, IReadOnlyList<string>? supportedRoles = null) => throw new InvalidOperationException("Select a layout through the authorized organization file workflow.");
    public void Clear() => throw new InvalidOperationException("Native selection is owned by the backend.");

    public void Dispose()
    {
        // Unsubscribing first stops new client events. An OnChanged already in flight sees
        // disposed under the lock and raises nothing.
        client.Changed -= OnChanged;
        lock (gate)
        {
            disposed = true;
            last = null;
            lastAccount = null;
            scope = null;
            layout = null;
            operatingStyle = null;
            Changed = null;
        }
    }
}
