using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Signal aspect display contract. The aspect words arrive from the layout container's own manifest, so a vocabulary from
/// some other organization may be longer or odder; every single shape is validated before a line is drawn, and anything
/// unhonourable is ignored rather than costing the whole screen. Colour is deliberately absent: a vocabulary's spellings need not
/// correspond to colour and no organization's known vocabulary may become a fixed requirement.</summary>
public static class SignalAspectProtocol
{
    public const string SimulationAction = "signal-aspect";
    public const string PhysicalPath = "/api/v1/organization-files/physical-dispatch/signal-aspect";

    /// <summary>The one control name the service gives the automatic fallback row, so the display never invents one of its own.</summary>
    public const string Calculated = "Calculated";

    public const string Rule = "rule";
    public const string Route = "route";
    public const string Manual = "manual";

    /// <summary>So a hostile manifest cannot make the protocol carry kilobytes just to be refused later.</summary>
    public const int MaximumAspectLength = 64;

    /// <summary>So a manifest declaring hundreds of named aspects cannot make the protocol carry them just to be refused later.</summary>
    public const int MaximumChoices = 32;

    /// <summary>
    /// Length counts UTF-16 units. Surrounding whitespace is refused, and so is every surrogate,
    /// which shuts out characters beyond the Basic Multilingual Plane even when they are correctly
    /// paired.
    /// </summary>
    public static bool ValidAspect(string? value)
        => value is { Length: > 0 and <= MaximumAspectLength } && value == value.Trim()
           && !value.Any(static c => char.IsControl(c) || char.IsSurrogate(c));

    public static bool ValidControl(string? value) => value is null or Manual or Route or Rule;

    /// <summary>A row is honourable only when every field a `controlled` event can promise is honourable together.</summary>
    public static bool ValidRow(string? control, string? controller, ImmutableArray<string> choices)
        => ValidControl(control)
           && (controller is null || (control == Rule && ValidAspectText(controller)))
           && !choices.IsDefault && choices.Length <= MaximumChoices && choices.All(ValidAspect)
           && choices.Distinct(StringComparer.OrdinalIgnoreCase).Count() == choices.Length;

    /// <summary>Step one place through a row's own declared order, the order the service steps, so the two agree with no naming rule:
    /// the name after the current one under a Manual row, back to Calculated from the last name, and straight to the first name
    /// otherwise. Null means there is nothing to step to.</summary>
    public static string? NextAspect(ImmutableArray<string> choices, string? control, string? currentName)
    {
        // A default array counts as empty instead of throwing.
        if (choices.IsDefaultOrEmpty) return null;
        // Rule, Route and a null control all jump to the first name; the current name matters only
        // under Manual.
        if (control != Manual || currentName is null) return choices[0];
        var at = choices.IndexOf(currentName, StringComparer.OrdinalIgnoreCase);
        // Names match ignoring case. With Stop and Clear under Manual, a current stop gives Clear,
        // a current Clear gives Calculated, and an unlisted name starts again at Stop.
        return at < 0 ? choices[0] : at + 1 >= choices.Length ? Calculated : choices[at + 1];
    }

    /// <summary>
    /// This is looser than an aspect name: up to 200 characters, with surrounding whitespace and
    /// surrogate pairs allowed.
    /// </summary>
    private static bool ValidAspectText(string value) => value is { Length: > 0 and <= 200 } && !value.Any(char.IsControl);
}
