using Avalonia.Input;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Navigation;

/// <summary>One entry in a top-level menu: a command or a separator.</summary>
public abstract record MenuEntry;

/// <summary>A menu action: its header, the kind of command, and its optional navigation target, shortcut,
/// action token, enabled state and role-panel key.</summary>
public sealed record MenuItemModel(
    string Header,
    MenuCommandKind Kind,
    string? NavigateTitle = null,
    KeyGesture? Shortcut = null,
    MainMenuAction? Action = null,
    bool IsEnabled = true,
    string? RolePanelKey = null) : MenuEntry;

/// <summary>A separator between groups of actions.</summary>
public sealed record MenuSeparator : MenuEntry;

/// <summary>A top-level menu and its items.</summary>
public sealed record MenuModel(string Header, IReadOnlyList<MenuEntry> Items);

/// <summary>
/// The application menu-model factory. It maps the navigation list to the top-level menus: Go holds the
/// navigation destinations with their keyboard shortcuts, Tools (non-Mac) holds Options, and Help holds About
/// (non-Mac) and the Website. The model is framework-free apart from the Avalonia key gestures, so it is
/// unit-testable; the window builds the native menu from it.
/// </summary>
public static class AppMenuFactory
{
    // The Settings destination's title; it is left out of Go and reached through Tools > Options.
    public const string SettingsTitle = "Settings";

    /// <summary>
    /// Lists the top-level menus: Go, then Tools (non-Mac only), then Help.
    /// Go holds every destination except Settings, with a separator before secondary destinations that follow
    /// primary ones; Tools holds Options; Help holds About (non-Mac only) and the website.
    /// </summary>
    /// <param name="destinations">The navigation destinations, each carrying its Title and Shortcut.</param>
    /// <param name="platform">The host platform; headers get access letters on non-Mac only.</param>
    /// <returns>The ordered top-level menus.</returns>
    public static IReadOnlyList<MenuModel> BuildWindowMenus(IReadOnlyList<NavDestination> destinations, IPlatformInfo platform)
    {
        ArgumentNullException.ThrowIfNull(destinations);
        ArgumentNullException.ThrowIfNull(platform);

        var isMac = platform.IsMacOS;

        // Top-level headers share this set so Go, Tools and Help get distinct letters. Each menu's
        // items use their own set, so an item letter only has to be unique within its menu.
        var canonicalMnemonics = new HashSet<char>();
        var menus = new List<MenuModel>();

        // Go menu — the navigation destinations with their shortcuts.
        var goMnemonics = new HashSet<char>();
        var goMenu = new List<MenuEntry>();
        var previousWasPrimary = true;
        // Settings is matched by exact, case-sensitive title, so a destination titled "settings"
        // would stay in Go.
        foreach (var destination in destinations.Where(d => d.Title != SettingsTitle))
        {
            // A separator goes in at each switch from a primary to a secondary entry, so
            // interleaved entries get one separator per switch.
            if (previousWasPrimary && !destination.IsPrimary)
            {
                goMenu.Add(new MenuSeparator());
            }

            previousWasPrimary = destination.IsPrimary;
            goMenu.Add(new MenuItemModel(Mnemonic(destination.Title, goMnemonics, isMac), MenuCommandKind.Navigate, destination.Title, destination.Shortcut));
        }

        // Headers claim letters in the order Go, Tools, Help. "Go" skips the avoided 'g' and
        // becomes "G_o", which leaves 't' and 'h' free for "_Tools" and "_Help".
        menus.Add(new MenuModel(Mnemonic("Go", canonicalMnemonics, isMac), goMenu));

        // Tools menu (non-Mac): Options navigates to Settings.
        if (!isMac)
        {
            var toolsMnemonics = new HashSet<char>();
            menus.Add(new MenuModel(Mnemonic("Tools", canonicalMnemonics, isMac), new List<MenuEntry>
            {
                new MenuItemModel(Mnemonic("Options", toolsMnemonics, isMac), MenuCommandKind.Navigate, SettingsTitle),
            }));
        }

        // Help menu: About on non-Mac, the Website everywhere.
        var helpMnemonics = new HashSet<char>();
        var helpMenu = new List<MenuEntry>();
        if (!isMac)
        {
            // About claims 'a' before the website entry is lettered, giving "_About RenvaTor"
            // and then "_NorraTia Website".
            helpMenu.Add(new MenuItemModel(Mnemonic("About RenvaTor", helpMnemonics, isMac), MenuCommandKind.About));
        }

        helpMenu.Add(new MenuItemModel(Mnemonic("NorraTia Website", helpMnemonics, isMac), MenuCommandKind.Website));
        menus.Add(new MenuModel(Mnemonic("Help", canonicalMnemonics, isMac), helpMenu));

        return menus;
    }

    // Characters that render poorly or ambiguously as underlined access letters; skipped when assigning a mnemonic.
    private static readonly char[] AvoidMnemonic = ['i', 'l', 'g', 'j', 'p', 'q', 'y'];

    /// <summary>
    /// Builds the top-level menus from the main menu items, wiring each item's Action token to its menu entry.
    /// </summary>
    /// <param name="destinations">The main menu items, already in their canonical order.</param>
    /// <param name="platform">The host platform; headers get access letters on non-Mac only.</param>
    /// <param name="includeAbout">Whether to add the About item to the Help menu (non-Mac only).</param>
    /// <param name="includeWebsite">Whether to add the website item to the Help menu.</param>
    /// <returns>The ordered top-level menus: Go, Tools and Help, each only when it has entries.</returns>
    public static IReadOnlyList<MenuModel> BuildDesktopMenus(
        IReadOnlyList<MainMenuItem> destinations,
        IPlatformInfo platform,
        bool includeAbout = false,
        bool includeWebsite = false)
    {
        ArgumentNullException.ThrowIfNull(destinations);
        ArgumentNullException.ThrowIfNull(platform);

        var isMac = platform.IsMacOS;
        var canonicalMnemonics = new HashSet<char>();
        var menus = new List<MenuModel>();

        // Go: every visible item other than Settings, each wired to its action token.
        var goMnemonics = new HashSet<char>();
        var goMenu = new List<MenuEntry>();
        // Settings is matched by action here, not title. Hidden items are dropped, while disabled
        // ones stay listed with IsEnabled false.
        foreach (var destination in destinations.Where(d => d.Action != MainMenuAction.Settings && d.IsVisible))
        {
            goMenu.Add(new MenuItemModel(
                Mnemonic(destination.Label, goMnemonics, isMac),
                MenuCommandKind.InvokeAction,
                Action: destination.Action,
                IsEnabled: destination.IsEnabled,
                RolePanelKey: destination.RolePanelKey));
        }

        // An empty menu is left out and its header never claims a letter.
        if (goMenu.Count > 0)
        {
            menus.Add(new MenuModel(Mnemonic("Go", canonicalMnemonics, isMac), goMenu));
        }

        // Tools > Options (non-Mac only, and only when Settings is visible).
        var settingsDestination = destinations.FirstOrDefault(d => d.Action == MainMenuAction.Settings && d.IsVisible);
        // Options mirrors the enabled state of the first visible Settings item. With no visible
        // Settings item, no Tools menu is built.
        if (!isMac && settingsDestination is not null)
        {
            var toolsMnemonics = new HashSet<char>();
            menus.Add(new MenuModel(Mnemonic("Tools", canonicalMnemonics, isMac), new List<MenuEntry>
            {
                new MenuItemModel(
                    Mnemonic("Options", toolsMnemonics, isMac),
                    MenuCommandKind.InvokeAction,
                    Action: MainMenuAction.Settings,
                    IsEnabled: settingsDestination.IsEnabled),
            }));
        }

        var helpMnemonics = new HashSet<char>();
        var helpMenu = new List<MenuEntry>();
        if (!isMac && includeAbout)
        {
            helpMenu.Add(new MenuItemModel(Mnemonic("About RenvaTor", helpMnemonics, isMac), MenuCommandKind.About));
        }

        if (includeWebsite)
        {
            helpMenu.Add(new MenuItemModel(Mnemonic("NorraTia Website", helpMnemonics, isMac), MenuCommandKind.Website));
        }

        if (helpMenu.Count > 0)
        {
            menus.Add(new MenuModel(Mnemonic("Help", canonicalMnemonics, isMac), helpMenu));
        }

        return menus;
    }

    /// <summary>
    /// Marks the first letter that is neither avoided nor already used in this set by inserting an
    /// underscore before it. On macOS the header is returned as is and nothing is recorded. With no
    /// eligible letter, the header comes back unchanged and the set is untouched.
    /// </summary>
    private static string Mnemonic(string header, HashSet<char> used, bool isMac)
    {
        if (isMac) return header;
        for (var i = 0; i < header.Length; i++)
        {
            // Letters are compared in lower case. After "Open" takes 'o', "Options" skips the used
            // 'o' and the avoided 'p' and becomes "Op_tions".
            var character = char.ToLowerInvariant(header[i]);
            if (char.IsLetter(character) && Array.IndexOf(AvoidMnemonic, character) < 0 && !used.Contains(character))
            {
                used.Add(character);
                return header.Insert(i, "_");
            }
        }
        return header;
    }
}
