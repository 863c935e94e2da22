using Avalonia.Input;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Navigation;

/// <summary>
/// A navigable entry: a display title, the surface model it presents, the keyboard chord that selects it, and
/// whether it belongs to the primary scope (the top navigation row, as opposed to the secondary scope below it).
/// The shortcut and primary flag default to absent and secondary for a plain entry.
/// </summary>
/// <param name="Title">The display title of the destination.</param>
/// <param name="Target">The surface model the destination presents.</param>
/// <param name="Shortcut">The keyboard chord that selects this destination, or null when it has none.</param>
/// <param name="IsPrimary">
/// True for a top-row (primary-scope) destination; false, the default, for a secondary one.
/// </param>
public sealed record NavDestination(
    string Title,
    ViewModelBase Target,
    KeyGesture? Shortcut = null,
    bool IsPrimary = false);
