using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using RenvaTor.Presentation.FirstRun;

namespace NorraTia.App.Services;

/// <summary>
/// Routed-event guest counter for the first run: a cheap class handler on <see cref="Button"/>, menu item,
/// list item, or slider that records into a <see cref="FirstRunClickLedger"/> while installed. This changes no
/// navigation or command action.
/// </summary>
public static class FirstRunClickCounter
{
    /// <summary>
    /// The ledger that receives counts; null means uses are not recorded, while the class handlers
    /// stay registered.
    /// </summary>
    static FirstRunClickLedger? current;
    static bool installed;

    /// <summary>Routed Avalonia clicks and completed control pointer gestures count as guest UI uses.</summary>
    public static void Install(FirstRunClickLedger ledger)
    {
        current = ledger;
        // A repeat call only swaps the ledger. Class handlers are registered once per process, so
        // registering them again would count every use twice.
        if (installed)
        {
            return;
        }

        installed = true;
        // handledEventsToo keeps counting clicks that a command or another handler already marked
        // handled.
        Button.ClickEvent.AddClassHandler<Button>(
            static (button, _) => Note(button), RoutingStrategies.Bubble, handledEventsToo: true);
        MenuItem.ClickEvent.AddClassHandler<MenuItem>(
            static (item, _) => Note(item), RoutingStrategies.Bubble, handledEventsToo: true);
        // List items and sliders have no click event, so a left-button release stands in for one
        // completed use.
        InputElement.PointerReleasedEvent.AddClassHandler<ListBoxItem>(
            static (item, args) => NotePointer(item, args), RoutingStrategies.Bubble, handledEventsToo: true);
        InputElement.PointerReleasedEvent.AddClassHandler<Slider>(
            static (slider, args) => NotePointer(slider, args), RoutingStrategies.Bubble, handledEventsToo: true);
    }

    public static void Uninstall(FirstRunClickLedger ledger)
    {
        // Only the ledger that is current is cleared, so a late uninstall of an earlier ledger
        // cannot stop a newer one. The handlers are not removed; Note simply records nothing.
        if (ReferenceEquals(current, ledger))
        {
            current = null;
        }
    }

    /// <summary>
    /// A completed primary pointer gesture counts once for the list item it originated in; a release that
    /// started inside a different, nested list item is left to that item.
    /// </summary>
    static void NotePointer(Control control, PointerReleasedEventArgs args)
    {
        // Only gestures begun with the primary (left) button count. Right or middle releases are
        // ignored.
        if (args.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        // A release inside a nested list item bubbles to the outer item as well. The outer item
        // skips it so the gesture counts once, for the innermost item it started in.
        if (control is ListBoxItem
            && args.Source is Control source
            && !ReferenceEquals(source, control)
            && source.FindAncestorOfType<ListBoxItem>() is { } owningItem
            && !ReferenceEquals(owningItem, control))
        {
            return;
        }

        Note(control);
    }

    /// <summary>
    /// Stable control identity without capturing inputs, credentials, paths, or UI snapshots; unnamed controls are
    /// counted by type only.
    /// </summary>
    static void Note(Control control)
    {
        // Only the control name, or the type name when unnamed, is recorded; no content or state.
        current?.Record(string.IsNullOrEmpty(control.Name) ? control.GetType().Name : control.Name!);
    }
}
