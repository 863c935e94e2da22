using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.Domain.Enums;

namespace NorraTia.App.Navigation;

/// <summary>
/// The signed-in member's cross-device interface settings over the native cloud backend: the round-trip
/// of interface style, phosphor color, CRT effects, uppercase mode and virtual-signal hiding. Read failure
/// throws so the settings surface can distinguish loading from a member with no saved settings; a rejected
/// save returns false, and any other save failure throws.
/// </summary>
public sealed class NativeUserPreferencesCatalog : IUserPreferencesCatalog
{
    /// <summary>
    /// Operation names label the thrown NativeCatalogUnavailableException for reads and saves.
    /// </summary>
    private const string GetOperation = "catalog.userPreferences.get";
    private const string SaveOperation = "catalog.userPreferences.save";

    private readonly INativeUserPreferencesClient backend;

    public NativeUserPreferencesCatalog(IUserAccountClient account)
    {
        backend = account as INativeUserPreferencesClient
            ?? throw new InvalidOperationException("This backend does not carry user preferences.");
    }

    public async Task<InterfacePreferences> GetInterfaceAsync(CancellationToken cancellationToken = default)
    {
        var result = await backend.GetInterfacePreferencesAsync(cancellationToken).ConfigureAwait(false);
        // A missing payload is a failure, which is distinct from a payload reporting Found false.
        if (!result.Success || result.Preferences is not { } wire)
        {
            throw new NativeCatalogUnavailableException(GetOperation, result.ErrorMessage);
        }

        // No row is a real answer (the member never saved): the defaults. Out-of-range wire values are
        // damaged data, not something to guess a mode from.
        if (!wire.Found)
        {
            return InterfacePreferences.Default;
        }

        // Both wire values are range-checked before casting; saved settings are never partly
        // applied.
        var style = (int)wire.InterfaceStyle;
        var phosphor = (TerminalPhosphorColor)wire.PhosphorColor;
        if (!Enum.IsDefined(typeof(InterfaceStyle), style)
            || !Enum.IsDefined(typeof(TerminalPhosphorColor), phosphor))
        {
            // A fixed error code marks damaged stored data, as opposed to the backend's own
            // message.
            throw new NativeCatalogUnavailableException(GetOperation, "catalog_invalid_response");
        }

        return new InterfacePreferences((InterfaceStyle)style, phosphor,
            wire.CrtEffects, wire.UppercaseMode, wire.HideVirtualSignals);
    }

    public async Task<bool> SaveInterfaceAsync(InterfacePreferences preferences, CancellationToken cancellationToken = default)
    {
        // A null input reads as a refused save, with no call to the backend.
        if (preferences is null)
        {
            return false;
        }

        var result = await backend.SaveInterfacePreferencesAsync(
            new CloudSavePreferencesRequest(
                (int)preferences.InterfaceStyle,
                (int)preferences.PhosphorColor,
                preferences.CrtEffects,
                preferences.UppercaseMode,
                preferences.HideVirtualSignals),
            cancellationToken).ConfigureAwait(false);
        if (result.Success)
        {
            // Success without an acknowledged receipt still reports false, so true means the
            // backend confirmed the write.
            return result.Receipt?.Acknowledged ?? false;
        }

        // Validation REJECTIONS are DECISIONS, not transport faults.
        if (result.ErrorMessage is "catalog_rejected" or "catalog_request_rejected" or "catalog_request_invalid")
        {
            return false;
        }

        throw new NativeCatalogUnavailableException(SaveOperation, result.ErrorMessage);
    }
}
