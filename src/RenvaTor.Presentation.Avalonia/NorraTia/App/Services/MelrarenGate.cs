namespace NorraTia.App.Services;

/// <summary>
/// Whether Melraren, the cloud assistant, is currently usable: it is meaningful
/// only when a connected-cache briefcase is mounted, and usable only while the
/// app is online.
/// </summary>
public static class MelrarenGate
{
    /// <summary>True when a briefcase is mounted and its role is
    /// <see cref="BriefcaseRole.ConnectedCache"/>.</summary>
    public static bool IsVisible(IBriefcaseContext briefcase)
        => briefcase is not null && briefcase.IsMounted && briefcase.Current is { Role: BriefcaseRole.ConnectedCache };

    /// <summary>True only when <see cref="IsVisible"/> AND the app is actually
    /// online right now.</summary>
    public static bool IsEnabled(IBriefcaseContext briefcase)
        => IsVisible(briefcase) && briefcase.IsOnline;

    public static string? DisabledReason(IBriefcaseContext briefcase)
    {
        // Null covers both the hidden case and the usable case. A message is returned only when
        // Melraren is visible but offline, so hidden Melraren never shows text.
        if (!IsVisible(briefcase) || IsEnabled(briefcase))
        {
            return null;
        }

        return "Offline — Melraren needs the cloud. It will re-enable when the connection recovers.";
    }
}
