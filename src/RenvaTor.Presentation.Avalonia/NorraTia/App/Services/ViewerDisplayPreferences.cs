using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.App.Services;

/// <summary>This computer's viewer display preferences, read from and saved to
/// the preference catalog.</summary>
public sealed class ViewerDisplayPreferences
{
    /// <summary>
    /// Null catalog means this screen can apply readings but never read or save them.
    /// </summary>
    private readonly IUserPreferencesCatalog? catalog;

    public ViewerDisplayPreferences(IUserPreferencesCatalog? catalog = null) =>
        this.catalog = catalog;

    /// <summary>Whether virtual signals are hidden. Off until a setting says
    /// otherwise.</summary>
    public bool HideVirtualSignals { get; private set; }

    /// <summary>Whether a setting has been applied yet.</summary>
    public bool Loaded { get; private set; }

    /// <summary>Raised when the flag changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Applies a reading without talking to the catalog.</summary>
    public void Set(bool hideVirtualSignals)
    {
        // Loaded is set even when the value is unchanged, so a first reading of "off" still counts
        // as applied.
        Loaded = true;
        // Changed fires only on a real change, so repeated readings do not make listeners redraw.
        if (HideVirtualSignals == hideVirtualSignals)
        {
            return;
        }
        HideVirtualSignals = hideVirtualSignals;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reads the computer's setting. A failure is returned as its
    /// message rather than thrown.</summary>
    public async Task<string?> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Without a catalog there is nothing to read, and that is not reported as a failure.
        if (catalog is null)
        {
            return null;
        }
        try
        {
            // Cancellation still propagates; every other failure becomes its message.
            Set((await catalog.GetInterfaceAsync(cancellationToken)).HideVirtualSignals);
            return null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return error.Message;
        }
    }

    /// <summary>
    /// Saves the flag. It is applied locally first, so the screen shows the new value even when the
    /// save then fails or is refused.
    /// </summary>
    public async Task<string?> SaveAsync(
        bool hideVirtualSignals, CancellationToken cancellationToken = default)
    {
        Set(hideVirtualSignals);
        if (catalog is null)
        {
            return "Preferences cannot be saved on this screen.";
        }
        try
        {
            // The current settings are reread and only this flag changed, so other interface
            // preferences stored in the catalog are kept.
            var current = await catalog.GetInterfaceAsync(cancellationToken);
            var saved = await catalog.SaveInterfaceAsync(
                current with { HideVirtualSignals = hideVirtualSignals },
                cancellationToken);
            // A false from the store is reported as a refusal, while the local value stays as set.
            return saved ? null : "The preference store refused the change.";
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return error.Message;
        }
    }
}
