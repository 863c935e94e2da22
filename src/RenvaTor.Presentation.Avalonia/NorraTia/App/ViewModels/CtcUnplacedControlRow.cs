/*
 * Turns one CtcControlState into a fixed display row keyed by an id, with every text chosen from
 * whether the control is a push button and whether it is on.
 */
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed class CtcUnplacedControlRow
{
    public Guid Id { get; init; }

    public bool IsPushButton { get; init; }

    public bool IsOn { get; init; }

    /// <summary>
    /// A blank push button that is on gives Name "Push button", StateText "Pressed" and ActionLabel
    /// "Press" (always "Press" for push buttons); a switch named " Main " that is off gives "Main",
    /// "Off" and "Turn on".
    /// </summary>
    public static CtcUnplacedControlRow From(Guid id, CtcControlState control) =>
        new()
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(control.Name)
                ? (control.IsPushButton ? "Push button" : "Switch")
                : control.Name.Trim(),
            IsPushButton = control.IsPushButton,
            IsOn = control.IsOn,
            StateText = control.IsPushButton
                ? (control.IsOn ? "Pressed" : "Released")
                : (control.IsOn ? "On" : "Off"),
            ActionLabel = control.IsPushButton
                ? "Press"
                : (control.IsOn ? "Turn off" : "Turn on"),
            KindText = control.IsPushButton ? "Push button" : "Switch",
        };

    public string Name { get; init; } = string.Empty;

    public string StateText { get; init; } = string.Empty;

    public string ActionLabel { get; init; } = string.Empty;

    public string KindText { get; init; } = string.Empty;
}
