using NorraTia.Domain.Enums;

namespace NorraTia.App.Services;

/// <summary>
/// The operator's Settings-screen cosmetic preferences.
/// </summary>
public sealed record InterfacePreferences(
    InterfaceStyle InterfaceStyle,
    TerminalPhosphorColor PhosphorColor,
    bool CrtEffects,
    bool UppercaseMode,
    bool HideVirtualSignals = false)
{
    /// <summary>
    /// Each read builds a new instance: modern style, green phosphor, uppercase on, CRT effects and
    /// virtual-signal hiding off.
    /// </summary>
    public static InterfacePreferences Default => new(
        InterfaceStyle.Modern,
        TerminalPhosphorColor.Green,
        CrtEffects: false,
        UppercaseMode: true,
        HideVirtualSignals: false);
}
