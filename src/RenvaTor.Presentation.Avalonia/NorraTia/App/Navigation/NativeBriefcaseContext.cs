/*
 * Turns the simulation session client into a read-only briefcase context. The mounted briefcase is
 * derived from the client's account observation and simulation context rather than set by callers,
 * which is why Mount and Clear always throw. Capture recomputes that state under a lock and keeps
 * a simulation context only when it matches the observed account snapshot and runtime instance and
 * the account is connected. Every property getter captures again before reading, and client change
 * notifications capture again and raise Changed. SetOnline adds a caller-reported online flag on
 * top of the connection state.
 */
using NorraTia.App.Services;
using global::RenvaTor.Presentation.Accounts;

namespace NorraTia.App.Navigation;

public sealed class NativeBriefcaseContext : IBriefcaseContext, IDisposable
{
    private readonly ISimulationSessionClient client;
    private readonly object gate = new();
    private NativeSimulationContext lastContext;
    private Uri lastOrigin;
    private bool lastConnected;
    private BriefcaseInfo current;
    private bool disposed;
    /// <summary>
    /// Starts true, so IsOnline depends only on the account connection and cloud origin until
    /// SetOnline reports otherwise.
    /// </summary>
    private bool reportedOnline = true;

    public NativeBriefcaseContext(ISimulationSessionClient client)
    {
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        // The first state is captured before subscribing, so it is in place before any change
        // notification arrives.
        Capture();
        client.Changed += OnChanged;
    }

    public bool IsMounted { get { Capture(); lock (gate) { return current != null; } } }
    public BriefcaseInfo Current { get { Capture(); lock (gate) { return current; } } }
    public bool IsOnline
    {
        get
        {
            Capture();
            // All three conditions must hold: reported online, connected, and a known cloud
            // origin.
            lock (gate) return reportedOnline && lastConnected && lastOrigin != null;
        }
    }

    public event EventHandler Changed;

    public void Mount(BriefcaseInfo briefcase) => throw new InvalidOperationException("Select a layout through the authorized organization file workflow.");
    public void Clear() => throw new InvalidOperationException("The mounted package is owned by the backend.");

    public void SetOnline(bool online)
    {
        bool changed;
        lock (gate)
        {
            if (disposed) return;
            changed = reportedOnline != online;
            reportedOnline = online;
        }
        // Only a real change raises Changed; setting the same value twice raises nothing.
        if (changed) Raise();
    }

    private void Capture()
    {
        lock (gate)
        {
            if (disposed) return;
            UserAccountObservation account = client.AccountObservation;
            NativeSimulationContext next = client.SimulationContext;
            // A context for another account snapshot or runtime instance, or one seen while
            // disconnected, is treated as absent.
            next = next != null
                && next.Account == account.Snapshot
                && next.RuntimeInstanceId == account.RuntimeInstanceId
                && account.IsConnected
                ? next
                : null;
            // Returns early when the filtered context, cloud origin and connection flag all match
            // the last capture, so the BriefcaseInfo is rebuilt only on a change.
            if (next == lastContext && account.CloudOrigin == lastOrigin && account.IsConnected == lastConnected) return;
            lastContext = next;
            lastOrigin = account.CloudOrigin;
            lastConnected = account.IsConnected;
            // A null filtered context leaves nothing mounted, so IsMounted becomes false and
            // Current becomes null.
            current = next is null ? null : new(
                next.OrganizationId,
                next.LayoutId,
                next.LayoutName,
                string.Empty,
                DateTimeOffset.MaxValue,
                0,
                30)
            {
                EngineProjected = true,
                // The backend's package is this computer's copy of the layout: with a cloud origin, a
                // connected cache of the cloud's layout (the role Melraren's gate reads).
                Role = account.CloudOrigin is null ? BriefcaseRole.Offline : BriefcaseRole.ConnectedCache
            };
        }
    }

    private void OnChanged(object sender, EventArgs args)
    {
        Capture();
        Raise();
    }

    private void Raise()
    {
        // Checks disposal under the lock but invokes handlers outside it.
        lock (gate) if (disposed) return;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Unsubscribes first, then clears state and drops every Changed handler, so later Capture
        // and Raise calls do nothing.
        client.Changed -= OnChanged;
        lock (gate) { disposed = true; lastContext = null; current = null; Changed = null; }
    }
}
