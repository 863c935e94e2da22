/*
 * Defines five colour palettes as small sets of brand tokens and expands each one, once during
 * type initialization, into a keyed colour dictionary covering the app's own Rsp resources and
 * Fluent control resources. Build derives every extra shade from the tokens with WithAlpha, Opaque
 * and Blend, so changing one token moves every surface, text state, button, toggle, combo box and
 * expander fed from it. Resolve maps an interface style plus a terminal phosphor choice to one of
 * the prebuilt palettes and hands back that shared instance instead of building a new one. The
 * spec fields must be initialized before the palette members that pass them to Build, so
 * declaration order matters.
 */
using System.Collections.Generic;
using Avalonia.Media;
using NorraTia.Domain.Enums;

namespace NorraTia.App.Services;

/// <summary>The brand tokens that drive an interface style.</summary>
public sealed record ThemeSpec(
    Color BgDeep, Color Bar, Color Panel, Color GlassBase, Color TextBase,
    Color Accent, Color Ok, Color Fix, Color Error, Color Offline, Color OverlayBase);

/// <summary>
/// Holds the interface palettes (Victorian / Modern Dark / Terminal Green /
/// Terminal Amber / Terminal White) plus the resolver, and derives the full
/// brand + semantic + Fluent resource set at runtime so the style tints and
/// the phosphor sub-palettes drive the entire UI.
/// </summary>
public static class ThemePalettes
{
    /// <summary>
    /// Token set for the default style; Resolve falls back to the palette built from it for any
    /// style that is neither Terminal nor Victorian. It must stay declared above the Modern
    /// property, because static initializers run in textual order and Build reads its members.
    /// </summary>
    private static readonly ThemeSpec ModernSpec = new(
        BgDeep: Color.Parse("#0A0F1E"), Bar: Color.Parse("#12182B"), Panel: Color.Parse("#0E131B"),
        GlassBase: Color.Parse("#0F162A"), TextBase: Color.Parse("#FFF8EB"),
        Accent: Color.Parse("#E8B04B"), Ok: Color.Parse("#4BB36B"), Fix: Color.Parse("#E8794B"),
        Error: Color.Parse("#EF4444"), Offline: Color.Parse("#B45309"), OverlayBase: Color.Parse("#050813"));

    /// <summary>
    /// Token set for the Victorian style. Build works relative to BgDeep and TextBase, mixing and
    /// fading one toward the other, so the same derivation serves this spec and the others without
    /// any special case for which of the two is lighter. Like ModernSpec, it must be declared above
    /// the property that builds from it.
    /// </summary>
    private static readonly ThemeSpec VictorianSpec = new(
        BgDeep: Color.Parse("#F0E1BF"), Bar: Color.Parse("#E7D8B4"), Panel: Color.Parse("#ECE0C0"),
        GlassBase: Color.Parse("#F5ECD2"), TextBase: Color.Parse("#3D2914"),
        Accent: Color.Parse("#6B1818"), Ok: Color.Parse("#2F6B2F"), Fix: Color.Parse("#8B6018"),
        Error: Color.Parse("#6B1818"), Offline: Color.Parse("#8B6018"), OverlayBase: Color.Parse("#3D2914"));

    /// <summary>
    /// Returns a fresh ThemeSpec for a phosphor choice; it is called only from the three terminal
    /// palette initializers below, so each spec is built once. Amber and White get their own
    /// tokens, and every other value, Green or any undefined enum value, takes the discard arm.
    /// Because this is a method and not a field, it has no ordering constraint against the palettes
    /// that call it.
    /// </summary>
    private static ThemeSpec TerminalSpec(TerminalPhosphorColor phosphor) => phosphor switch
    {
        TerminalPhosphorColor.Amber => new ThemeSpec(
            BgDeep: Color.Parse("#1A1100"), Bar: Color.Parse("#241800"), Panel: Color.Parse("#1F1400"),
            GlassBase: Color.Parse("#241800"), TextBase: Color.Parse("#FFB000"),
            Accent: Color.Parse("#FFCF4B"), Ok: Color.Parse("#FFB000"), Fix: Color.Parse("#FFCF4B"),
            Error: Color.Parse("#FF5555"), Offline: Color.Parse("#FFCF4B"), OverlayBase: Color.Parse("#000000")),
        TerminalPhosphorColor.White => new ThemeSpec(
            BgDeep: Color.Parse("#0A0A0A"), Bar: Color.Parse("#141414"), Panel: Color.Parse("#0F0F0F"),
            GlassBase: Color.Parse("#141414"), TextBase: Color.Parse("#E0E0E0"),
            Accent: Color.Parse("#FFFFFF"), Ok: Color.Parse("#7CFC7C"), Fix: Color.Parse("#E0E0E0"),
            Error: Color.Parse("#FF5555"), Offline: Color.Parse("#E0E0E0"), OverlayBase: Color.Parse("#000000")),
        _ => new ThemeSpec( // Green (default)
            BgDeep: Color.Parse("#0A1A0A"), Bar: Color.Parse("#0E240E"), Panel: Color.Parse("#0A1F0A"),
            GlassBase: Color.Parse("#0E240E"), TextBase: Color.Parse("#33FF33"),
            Accent: Color.Parse("#66FF66"), Ok: Color.Parse("#33FF33"), Fix: Color.Parse("#FFB000"),
            Error: Color.Parse("#FF5555"), Offline: Color.Parse("#FFB000"), OverlayBase: Color.Parse("#000000"))
    };

    // ── Token helpers (sRGB mix + alpha) ─────────────────────────────────────

    private static Color WithAlpha(Color c, byte alpha) => new(alpha, c.R, c.G, c.B);
    /// <summary>
    /// Keeps the RGB channels and forces full opacity, so a token that carries its own alpha is
    /// still painted solid wherever Build wants a solid colour.
    /// </summary>
    private static Color Opaque(Color c) => new(255, c.R, c.G, c.B);

    /// <summary>
    /// Linear per-channel mix in sRGB: amount 0 returns from, 1 returns to, and values between move
    /// proportionally. For example, a from channel of 10 and a to channel of 255 at amount 0.14
    /// gives round(255 × 0.14 + 10 × 0.86) = round(44.3) = 44. Math.Round uses banker's rounding by
    /// default, so an exact .5 goes to the even neighbour. Input alphas are ignored and the result
    /// is always opaque, and for amounts from 0 to 1 each channel stays within 0–255 before the
    /// byte cast.
    /// </summary>
    private static Color Blend(Color from, Color to, double amount) => new(
        255,
        (byte)System.Math.Round(to.R * amount + from.R * (1 - amount)),
        (byte)System.Math.Round(to.G * amount + from.G * (1 - amount)),
        (byte)System.Math.Round(to.B * amount + from.B * (1 - amount)));

    /// <summary>
    /// Built once, when ThemePalettes is first touched, and shared by every caller through Resolve.
    /// This initializer reads ModernSpec, so it works only because that field is declared, and thus
    /// assigned, earlier in the class.
    /// </summary>
    public static ThemePalette Modern { get; } = Build(ModernSpec);
    /// <summary>
    /// Same single build as Modern, from VictorianSpec, which is also declared above it.
    /// </summary>
    public static ThemePalette Victorian { get; } = Build(VictorianSpec);
    /// <summary>
    /// The terminal palettes stay private, so Resolve is the only way to reach them. This one is
    /// also Resolve's fallback for any phosphor that is not Amber or White.
    /// </summary>
    private static readonly ThemePalette TerminalGreen = Build(TerminalSpec(TerminalPhosphorColor.Green));
    /// <summary>
    /// Selected by Resolve only when the style is Terminal and the phosphor is Amber.
    /// </summary>
    private static readonly ThemePalette TerminalAmber = Build(TerminalSpec(TerminalPhosphorColor.Amber));
    /// <summary>
    /// Selected by Resolve only when the style is Terminal and the phosphor is White.
    /// </summary>
    private static readonly ThemePalette TerminalWhite = Build(TerminalSpec(TerminalPhosphorColor.White));

    /// <summary>Resolve the active palette (interface style + terminal phosphor).</summary>
    public static ThemePalette Resolve(InterfaceStyle style, TerminalPhosphorColor phosphor) => style switch
    {
        InterfaceStyle.Terminal => phosphor switch
        {
            TerminalPhosphorColor.Amber => TerminalAmber,
            TerminalPhosphorColor.White => TerminalWhite,
            _ => TerminalGreen,
        },
        InterfaceStyle.Victorian => Victorian,
        _ => Modern,
    };

    /// <summary>
    /// Derive the full resource set from the brand tokens — brand,
    /// semantic accents (Fluent), and Fluent surface/border/button/focus/selection.
    /// </summary>
    private static ThemePalette Build(ThemeSpec s)
    {
        // Shared translucent variants of the tokens. WithAlpha keeps a token's RGB and replaces
        // only its alpha, so 0xD9 means 217 of 255 opacity here, whatever the token's own alpha
        // was.
        var glassEdge = WithAlpha(s.GlassBase, 0xD9);
        // Faint text-coloured line, at alpha 0x26 (38 of 255). It is shared by the brand border
        // keys, the text-box border, the bar border and the expander content border.
        var borderSubtle = WithAlpha(s.TextBase, 0x26);
        var accentSoft = WithAlpha(s.Accent, 0x33);
        // Solid text colour used for most foreground states. textMid (0xB3) is the dimmer tier for
        // unselected or placeholder text, and textLow (0xA6) is used for every disabled
        // foreground.
        var textHigh = Opaque(s.TextBase);
        var textMid = WithAlpha(s.TextBase, 0xB3);
        var textLow = WithAlpha(s.TextBase, 0xA6);

        // Button surface ramp: each step mixes the background further toward the text colour, so
        // the states are ordered disabled 0.06 < base 0.14 < pointer-over 0.22 < pressed 0.30.
        // Tabs, combo items, list rows, toggle-switch fills and expander headers reuse these same
        // steps, so changing one amount shifts all of them together.
        var btnBase = Blend(s.BgDeep, s.TextBase, 0.14);
        var btnOver = Blend(s.BgDeep, s.TextBase, 0.22);
        var btnPress = Blend(s.BgDeep, s.TextBase, 0.30);
        var btnDisabled = Blend(s.BgDeep, s.TextBase, 0.06);
        // Border ramp on the same background-to-text scale: disabled 0.20, normal 0.62, and 0.78
        // for both pointer-over and pressed borders.
        var btnBorder = Blend(s.BgDeep, s.TextBase, 0.62);
        var btnBorderHover = Blend(s.BgDeep, s.TextBase, 0.78);
        var btnBorderDisabled = Blend(s.BgDeep, s.TextBase, 0.20);
        // Opaque background colour used as the foreground on accent-filled controls, and also as
        // the border of accent buttons and checked toggles while hovered or pressed.
        var fgOnAccent = Opaque(s.BgDeep);
        // Solid accent fill for accent buttons, checked toggles, switches that are on, the tab
        // selection pipe and the primary focus visual. accentPress, only 0.20 of the way from
        // background to accent, is what those fills use when disabled.
        var accentOver = Opaque(s.Accent);
        var accentPress = Blend(s.BgDeep, s.Accent, 0.20);
        // Fully transparent colour with alpha zero that still carries the text RGB. It is used for
        // unselected tab and combo-item backgrounds, toggle-switch containers and expander chevron
        // parts that should show whatever lies behind them.
        var transparent = new Color(0, s.TextBase.R, s.TextBase.G, s.TextBase.B);

        // The keys are Avalonia resource names: Rsp-prefixed entries are the app's own, and the
        // rest follow Fluent theme key names. Because the initializer uses indexer assignment, a
        // repeated key would silently overwrite the earlier value instead of throwing. Every
        // palette gets exactly the same key set, so switching palettes replaces values without
        // leaving stale keys behind.
        var dict = new Dictionary<string, Color>
        {
            // ── Rsp.* brand surface / named-foreground keys ──────────────────
            ["Rsp.Bg"] = s.BgDeep,
            ["Rsp.Surface"] = glassEdge,
            ["Rsp.SurfaceAlt"] = s.Panel,
            ["Rsp.Border"] = borderSubtle,
            ["Rsp.Accent"] = s.Accent,
            ["Rsp.AccentSoft"] = accentSoft,
            ["Rsp.TextHi"] = Opaque(s.TextBase),
            ["Rsp.TextLo"] = WithAlpha(s.TextBase, 0x80),
            ["Rsp.Online"] = s.Ok,
            ["Rsp.Degraded"] = s.Fix,
            ["Rsp.Offline"] = s.Error,
            ["RspNavy"] = s.BgDeep,
            ["RspBar"] = Opaque(s.Bar),
            ["RspBarBorder"] = borderSubtle,
            ["RspPanel"] = s.Panel,
            ["RspCardInner"] = Opaque(s.BgDeep),
            ["RspGlass"] = glassEdge,
            ["RspGlassBorder"] = borderSubtle,
            ["RspOverlay"] = WithAlpha(s.OverlayBase, 0xA6),
            ["RspCream"] = Opaque(s.TextBase),
            ["RspCreamMuted"] = WithAlpha(s.TextBase, 0xB3),
            ["RspCreamDim"] = WithAlpha(s.TextBase, 0x80),
            ["RspOnAmber"] = fgOnAccent,
            ["RspAccent"] = s.Accent,
            ["RspOk"] = s.Ok,
            ["RspGreen"] = s.Ok,
            ["RspGreenBright"] = s.Ok,
            ["RspFix"] = s.Fix,
            ["RspError"] = s.Error,
            ["RspStop"] = s.Error,
            ["RspOffline"] = s.Offline,

            // ── Fluent semantic accents ──────────────────────────────────────
            ["TextControlBackground"] = Opaque(s.BgDeep),
            ["TextControlBackgroundPointerOver"] = Opaque(s.BgDeep),
            ["TextControlBackgroundFocused"] = Opaque(s.BgDeep),
            ["TextControlBackgroundDisabled"] = WithAlpha(s.BgDeep, 0x80),
            ["TextControlForeground"] = Opaque(s.TextBase),
            ["TextControlForegroundPointerOver"] = Opaque(s.TextBase),
            ["TextControlForegroundFocused"] = Opaque(s.TextBase),
            ["TextControlForegroundDisabled"] = WithAlpha(s.TextBase, 0x80),
            ["TextControlPlaceholderForeground"] = WithAlpha(s.TextBase, 0xB3),
            ["TextControlPlaceholderForegroundPointerOver"] = WithAlpha(s.TextBase, 0xB3),
            ["TextControlPlaceholderForegroundFocused"] = WithAlpha(s.TextBase, 0xB3),
            ["TextControlPlaceholderForegroundDisabled"] = WithAlpha(s.TextBase, 0x4D),
            ["TextControlBorderBrush"] = borderSubtle,
            ["TextControlBorderBrushPointerOver"] = WithAlpha(s.TextBase, 0x40),
            ["TextControlBorderBrushFocused"] = s.Ok,
            ["TextControlBorderBrushDisabled"] = WithAlpha(s.TextBase, 0x1A),
            ["TextControlSelectionHighlightColor"] = WithAlpha(s.Ok, 0x66),

            ["ButtonForeground"] = textHigh,
            ["ButtonForegroundPointerOver"] = textHigh,
            ["ButtonForegroundPressed"] = textHigh,
            ["ButtonForegroundDisabled"] = textLow,
            ["ButtonBackground"] = btnBase,
            ["ButtonBackgroundPointerOver"] = btnOver,
            ["ButtonBackgroundPressed"] = btnPress,
            ["ButtonBackgroundDisabled"] = btnDisabled,
            ["ButtonBorderBrush"] = btnBorder,
            ["ButtonBorderBrushPointerOver"] = btnBorderHover,
            ["ButtonBorderBrushPressed"] = btnBorderHover,
            ["ButtonBorderBrushDisabled"] = btnBorderDisabled,

            ["AccentButtonForeground"] = fgOnAccent,
            ["AccentButtonForegroundPointerOver"] = fgOnAccent,
            ["AccentButtonForegroundPressed"] = fgOnAccent,
            ["AccentButtonForegroundDisabled"] = textLow,
            ["AccentButtonBackground"] = accentOver,
            ["AccentButtonBackgroundPointerOver"] = accentOver,
            ["AccentButtonBackgroundPressed"] = accentOver,
            ["AccentButtonBackgroundDisabled"] = accentPress,
            ["AccentButtonBorderBrush"] = accentOver,
            ["AccentButtonBorderBrushPointerOver"] = fgOnAccent,
            ["AccentButtonBorderBrushPressed"] = fgOnAccent,
            ["AccentButtonBorderBrushDisabled"] = btnBorderDisabled,

            ["ToggleButtonForeground"] = textHigh,
            ["ToggleButtonForegroundPointerOver"] = textHigh,
            ["ToggleButtonForegroundPressed"] = textHigh,
            ["ToggleButtonForegroundDisabled"] = textLow,
            ["ToggleButtonForegroundChecked"] = fgOnAccent,
            ["ToggleButtonForegroundCheckedPointerOver"] = fgOnAccent,
            ["ToggleButtonForegroundCheckedPressed"] = fgOnAccent,
            ["ToggleButtonForegroundCheckedDisabled"] = textLow,
            ["ToggleButtonForegroundIndeterminate"] = textHigh,
            ["ToggleButtonForegroundIndeterminatePointerOver"] = textHigh,
            ["ToggleButtonForegroundIndeterminatePressed"] = textHigh,
            ["ToggleButtonForegroundIndeterminateDisabled"] = textLow,
            ["ToggleButtonBackground"] = btnBase,
            ["ToggleButtonBackgroundPointerOver"] = btnOver,
            ["ToggleButtonBackgroundPressed"] = btnPress,
            ["ToggleButtonBackgroundDisabled"] = btnDisabled,
            ["ToggleButtonBackgroundChecked"] = accentOver,
            ["ToggleButtonBackgroundCheckedPointerOver"] = accentOver,
            ["ToggleButtonBackgroundCheckedPressed"] = accentOver,
            ["ToggleButtonBackgroundCheckedDisabled"] = accentPress,
            ["ToggleButtonBackgroundIndeterminate"] = btnBase,
            ["ToggleButtonBackgroundIndeterminatePointerOver"] = btnOver,
            ["ToggleButtonBackgroundIndeterminatePressed"] = btnPress,
            ["ToggleButtonBackgroundIndeterminateDisabled"] = btnDisabled,
            ["ToggleButtonBorderBrush"] = btnBorder,
            ["ToggleButtonBorderBrushPointerOver"] = btnBorderHover,
            ["ToggleButtonBorderBrushPressed"] = btnBorderHover,
            ["ToggleButtonBorderBrushDisabled"] = btnBorderDisabled,
            ["ToggleButtonBorderBrushChecked"] = accentOver,
            ["ToggleButtonBorderBrushCheckedPointerOver"] = fgOnAccent,
            ["ToggleButtonBorderBrushCheckedPressed"] = fgOnAccent,
            ["ToggleButtonBorderBrushCheckedDisabled"] = btnBorderDisabled,
            ["ToggleButtonBorderBrushIndeterminate"] = btnBorder,
            ["ToggleButtonBorderBrushIndeterminatePointerOver"] = btnBorderHover,
            ["ToggleButtonBorderBrushIndeterminatePressed"] = btnBorderHover,
            ["ToggleButtonBorderBrushIndeterminateDisabled"] = btnBorderDisabled,

            ["TabItemHeaderForegroundSelected"] = textHigh,
            ["TabItemHeaderForegroundSelectedPointerOver"] = textHigh,
            ["TabItemHeaderForegroundSelectedPressed"] = textHigh,
            ["TabItemHeaderForegroundUnselected"] = textMid,
            ["TabItemHeaderForegroundUnselectedPointerOver"] = textHigh,
            ["TabItemHeaderForegroundUnselectedPressed"] = textHigh,
            ["TabItemHeaderForegroundDisabled"] = textLow,
            ["TabItemHeaderBackgroundSelected"] = transparent,
            ["TabItemHeaderBackgroundSelectedPointerOver"] = btnBase,
            ["TabItemHeaderBackgroundSelectedPressed"] = btnOver,
            ["TabItemHeaderBackgroundUnselected"] = transparent,
            ["TabItemHeaderBackgroundUnselectedPointerOver"] = btnBase,
            ["TabItemHeaderBackgroundUnselectedPressed"] = btnOver,
            ["TabItemHeaderBackgroundDisabled"] = transparent,
            ["TabItemHeaderSelectedPipeFill"] = accentOver,

            ["ComboBoxForeground"] = textHigh,
            ["ComboBoxForegroundFocused"] = textHigh,
            ["ComboBoxForegroundFocusedPressed"] = textHigh,
            ["ComboBoxForegroundDisabled"] = textLow,
            ["ComboBoxBackground"] = Opaque(s.BgDeep),
            ["ComboBoxBackgroundPointerOver"] = Opaque(s.BgDeep),
            ["ComboBoxBackgroundPressed"] = Opaque(s.BgDeep),
            ["ComboBoxBackgroundDisabled"] = btnDisabled,
            ["ComboBoxBackgroundUnfocused"] = Opaque(s.BgDeep),
            ["ComboBoxBorderBrush"] = btnBorder,
            ["ComboBoxBorderBrushPointerOver"] = btnBorderHover,
            ["ComboBoxBorderBrushPressed"] = btnBorderHover,
            ["ComboBoxBorderBrushDisabled"] = btnBorderDisabled,
            ["ComboBoxBackgroundBorderBrushFocused"] = s.Ok,
            ["ComboBoxBackgroundBorderBrushUnfocused"] = btnBorder,
            ["ComboBoxPlaceHolderForeground"] = textMid,
            ["ComboBoxPlaceHolderForegroundFocusedPressed"] = textMid,
            ["ComboBoxDropDownBackground"] = Opaque(s.Panel),
            ["ComboBoxDropDownBorderBrush"] = btnBorder,
            ["ComboBoxDropDownGlyphForeground"] = textMid,
            ["ComboBoxDropDownGlyphForegroundFocused"] = textMid,
            ["ComboBoxDropDownGlyphForegroundFocusedPressed"] = textMid,
            ["ComboBoxDropDownGlyphForegroundDisabled"] = textLow,
            ["ComboBoxItemForeground"] = textHigh,
            ["ComboBoxItemForegroundPointerOver"] = textHigh,
            ["ComboBoxItemForegroundPressed"] = textHigh,
            ["ComboBoxItemForegroundSelected"] = textHigh,
            ["ComboBoxItemForegroundSelectedPointerOver"] = textHigh,
            ["ComboBoxItemForegroundSelectedPressed"] = textHigh,
            ["ComboBoxItemForegroundDisabled"] = textLow,
            ["ComboBoxItemForegroundSelectedDisabled"] = textLow,
            ["ComboBoxItemBackground"] = transparent,
            ["ComboBoxItemBackgroundPointerOver"] = btnBase,
            ["ComboBoxItemBackgroundPressed"] = btnOver,
            ["ComboBoxItemBackgroundSelected"] = accentSoft,
            ["ComboBoxItemBackgroundSelectedPointerOver"] = accentSoft,
            ["ComboBoxItemBackgroundSelectedPressed"] = accentSoft,
            ["ComboBoxItemBackgroundDisabled"] = transparent,
            ["ComboBoxItemBackgroundSelectedDisabled"] = accentSoft,

            ["SystemControlFocusVisualPrimaryBrush"] = accentOver,
            ["SystemControlFocusVisualSecondaryBrush"] = Opaque(s.BgDeep),

            ["ToggleSwitchContainerBackground"] = transparent,
            ["ToggleSwitchContainerBackgroundPointerOver"] = transparent,
            ["ToggleSwitchContainerBackgroundPressed"] = transparent,
            ["ToggleSwitchContentForeground"] = textHigh,
            ["ToggleSwitchHeaderForegroundDisabled"] = textLow,
            ["ToggleSwitchFillOff"] = btnDisabled,
            ["ToggleSwitchFillOffPointerOver"] = btnBase,
            ["ToggleSwitchFillOffPressed"] = btnOver,
            ["ToggleSwitchFillOn"] = accentOver,
            ["ToggleSwitchFillOnPointerOver"] = accentOver,
            ["ToggleSwitchFillOnPressed"] = accentOver,
            ["ToggleSwitchFillOnDisabled"] = accentPress,
            ["ToggleSwitchKnobFillOff"] = textHigh,
            ["ToggleSwitchKnobFillOffPointerOver"] = textHigh,
            ["ToggleSwitchKnobFillOffPressed"] = textHigh,
            ["ToggleSwitchKnobFillOffDisabled"] = textLow,
            ["ToggleSwitchKnobFillOn"] = fgOnAccent,
            ["ToggleSwitchKnobFillOnPointerOver"] = fgOnAccent,
            ["ToggleSwitchKnobFillOnPressed"] = fgOnAccent,
            ["ToggleSwitchKnobFillOnDisabled"] = textLow,
            ["ToggleSwitchStrokeOff"] = btnBorder,
            ["ToggleSwitchStrokeOffPointerOver"] = btnBorderHover,
            ["ToggleSwitchStrokeOffPressed"] = btnBorderHover,
            ["ToggleSwitchStrokeOffDisabled"] = btnBorderDisabled,
            ["ToggleSwitchStrokeOn"] = accentOver,
            ["ToggleSwitchStrokeOnPointerOver"] = accentOver,
            ["ToggleSwitchStrokeOnPressed"] = accentOver,
            ["ToggleSwitchStrokeOnDisabled"] = btnBorderDisabled,

            ["CheckBoxForegroundUnchecked"] = textHigh,
            ["CheckBoxForegroundUncheckedPointerOver"] = textHigh,
            ["CheckBoxForegroundUncheckedPressed"] = textHigh,
            ["CheckBoxForegroundUncheckedDisabled"] = textLow,
            ["CheckBoxForegroundChecked"] = textHigh,
            ["CheckBoxForegroundCheckedPointerOver"] = textHigh,
            ["CheckBoxForegroundCheckedPressed"] = textHigh,
            ["CheckBoxForegroundCheckedDisabled"] = textLow,
            ["CheckBoxForegroundIndeterminate"] = textHigh,
            ["CheckBoxForegroundIndeterminatePointerOver"] = textHigh,
            ["CheckBoxForegroundIndeterminatePressed"] = textHigh,
            ["CheckBoxForegroundIndeterminateDisabled"] = textLow,
            ["CheckBoxCheckBackgroundStrokeUnchecked"] = btnBorder,
            ["CheckBoxCheckBackgroundStrokeUncheckedPointerOver"] = btnBorderHover,
            ["CheckBoxCheckBackgroundStrokeUncheckedPressed"] = btnBorderHover,
            ["CheckBoxCheckBackgroundStrokeUncheckedDisabled"] = btnBorderDisabled,

            // List rows (ListBoxItem): pointer-over and pressed as buttons, selected as combo items.
            ["SystemControlHighlightListLowBrush"] = btnBase,
            ["SystemControlHighlightListMediumBrush"] = btnOver,
            ["SystemControlHighlightListAccentLowBrush"] = accentSoft,
            ["SystemControlHighlightListAccentMediumBrush"] = accentSoft,
            ["SystemControlHighlightListAccentHighBrush"] = accentSoft,
            ["SystemControlHighlightAltBaseHighBrush"] = textHigh,

            ["ExpanderHeaderBackground"] = btnBase,
            ["ExpanderHeaderBackgroundPointerOver"] = btnOver,
            ["ExpanderHeaderBackgroundPressed"] = btnPress,
            ["ExpanderHeaderBackgroundDisabled"] = btnDisabled,
            ["ExpanderHeaderForeground"] = textHigh,
            ["ExpanderHeaderForegroundPointerOver"] = textHigh,
            ["ExpanderHeaderForegroundPressed"] = textHigh,
            ["ExpanderHeaderForegroundDisabled"] = textLow,
            ["ExpanderHeaderBorderBrush"] = btnBorder,
            ["ExpanderHeaderBorderBrushPointerOver"] = btnBorderHover,
            ["ExpanderHeaderBorderBrushPressed"] = btnBorderHover,
            ["ExpanderHeaderBorderBrushDisabled"] = btnBorderDisabled,
            ["ExpanderContentBackground"] = Opaque(s.Panel),
            ["ExpanderContentBorderBrush"] = borderSubtle,
            ["ExpanderChevronBackground"] = transparent,
            ["ExpanderChevronBackgroundPointerOver"] = btnOver,
            ["ExpanderChevronBackgroundPressed"] = btnPress,
            ["ExpanderChevronBackgroundDisabled"] = transparent,
            ["ExpanderChevronForeground"] = textMid,
            ["ExpanderChevronForegroundPointerOver"] = textHigh,
            ["ExpanderChevronForegroundPressed"] = textHigh,
            ["ExpanderChevronForegroundDisabled"] = textLow,
            ["ExpanderChevronBorderBrush"] = transparent,
            ["ExpanderChevronBorderBrushPointerOver"] = transparent,
            ["ExpanderChevronBorderBrushPressed"] = transparent,
            ["ExpanderChevronBorderBrushDisabled"] = transparent,
        };

        // A new ThemePalette wraps the finished dictionary. Since Build runs only from the static
        // initializers, this happens exactly five times per process.
        return new ThemePalette(dict);
    }
}
