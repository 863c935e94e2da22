/*
 * Gathers the resource-key strings the app's theme and views use to find brushes, as public
 * constants so code names each key once instead of spelling out its text. There are three kinds of
 * key. The dotted Rsp. keys belong to the reference theme and the undotted Rsp keys to the
 * palette. The rest have the exact text a stock Avalonia Fluent control template looks up, so a
 * resource stored under one of them replaces the brush that control draws with. Nothing is
 * computed. Each field is a const string, so its value is compiled into every assembly that reads
 * it, and changing a value means rebuilding those callers too.
 */
namespace NorraTia.App.Services;

/// <summary>
/// Stable resource-key names for the NorraTia Avalonia app's reference theme surface.
/// </summary>
public static class ThemeResourceKeys
{
    /// <summary>
    /// The reference-theme keys all carry the prefix Rsp. with a dot. That dot keeps them apart
    /// from the undotted palette keys below, even where the word after the prefix is the same, as
    /// with Accent and Offline. String keys match exactly, so the dot, the prefix and the letter
    /// case are all part of the key.
    /// </summary>
    public const string Bg = "Rsp.Bg";
    public const string Surface = "Rsp.Surface";
    public const string SurfaceAlt = "Rsp.SurfaceAlt";
    public const string Border = "Rsp.Border";
    public const string Accent = "Rsp.Accent";
    public const string AccentSoft = "Rsp.AccentSoft";
    public const string TextHi = "Rsp.TextHi";
    public const string TextLo = "Rsp.TextLo";
    public const string Online = "Rsp.Online";
    public const string Degraded = "Rsp.Degraded";
    public const string Offline = "Rsp.Offline";

    // NorraTia palette keys.
    public const string Navy = "RspNavy";
    /// <summary>
    /// Palette keys use the prefix Rsp with no dot. In most of them the text after the prefix is
    /// the field name itself, so Bar holds RspBar. AccentGlass and OfflineGlass are the two fields
    /// where the name and the key text part ways.
    /// </summary>
    public const string Bar = "RspBar";
    public const string BarBorder = "RspBarBorder";
    public const string Panel = "RspPanel";
    public const string CardInner = "RspCardInner";
    public const string Glass = "RspGlass";
    public const string GlassBorder = "RspGlassBorder";
    public const string Overlay = "RspOverlay";
    public const string Cream = "RspCream";
    public const string CreamMuted = "RspCreamMuted";
    public const string CreamDim = "RspCreamDim";
    public const string OnAmber = "RspOnAmber";
    /// <summary>
    /// AccentGlass holds RspAccent, which differs from Accent's Rsp.Accent only by the dot. The two
    /// fields name two separate resources, so using the wrong one looks up the other key and gives
    /// no compile-time error.
    /// </summary>
    public const string AccentGlass = "RspAccent";
    public const string Ok = "RspOk";
    public const string Green = "RspGreen";
    public const string GreenBright = "RspGreenBright";
    public const string Fix = "RspFix";
    public const string Error = "RspError";
    public const string Stop = "RspStop";
    /// <summary>
    /// OfflineGlass relates to Offline the way AccentGlass relates to Accent: RspOffline against
    /// Rsp.Offline, one dot apart and two separate resources.
    /// </summary>
    public const string OfflineGlass = "RspOffline";

    // Fluent control brushes: text fields, buttons, accent buttons and toggle buttons.
    public const string FieldBackground = "TextControlBackground";
    /// <summary>
    /// From here on the field names are short aliases, while the values are the Fluent key text. A
    /// field name may be renamed freely, but its value must stay letter for letter what the control
    /// template asks for, or no template reads the resource stored under it. The suffixes follow
    /// the template's visual states: no suffix for resting, then PointerOver, Focused and Disabled
    /// for text fields.
    /// </summary>
    public const string FieldBackgroundPointerOver = "TextControlBackgroundPointerOver";
    public const string FieldBackgroundFocused = "TextControlBackgroundFocused";
    public const string FieldBackgroundDisabled = "TextControlBackgroundDisabled";
    public const string FieldForeground = "TextControlForeground";
    public const string FieldForegroundPointerOver = "TextControlForegroundPointerOver";
    public const string FieldForegroundFocused = "TextControlForegroundFocused";
    public const string FieldForegroundDisabled = "TextControlForegroundDisabled";
    /// <summary>
    /// The text-field placeholder keys spell Placeholder with a lower-case h, unlike the ComboBox
    /// keys further down, which spell PlaceHolder. Each must keep its own casing, because keys
    /// match case-sensitively.
    /// </summary>
    public const string FieldPlaceholder = "TextControlPlaceholderForeground";
    public const string FieldPlaceholderPointerOver = "TextControlPlaceholderForegroundPointerOver";
    public const string FieldPlaceholderFocused = "TextControlPlaceholderForegroundFocused";
    public const string FieldPlaceholderDisabled = "TextControlPlaceholderForegroundDisabled";
    public const string FieldBorder = "TextControlBorderBrush";
    public const string FieldBorderPointerOver = "TextControlBorderBrushPointerOver";
    public const string FieldBorderFocused = "TextControlBorderBrushFocused";
    public const string FieldBorderDisabled = "TextControlBorderBrushDisabled";
    /// <summary>
    /// The selection highlight is a single key with no state variants, and it is the only field key
    /// here whose text ends in Color.
    /// </summary>
    public const string FieldSelectionHighlight = "TextControlSelectionHighlightColor";
    /// <summary>
    /// Plain buttons have four states per property: resting, PointerOver, Pressed and Disabled.
    /// Across foreground, background and border that makes twelve keys. The field names shorten
    /// BorderBrush to Border, while the values keep BorderBrush.
    /// </summary>
    public const string ButtonForeground = "ButtonForeground";
    public const string ButtonForegroundPointerOver = "ButtonForegroundPointerOver";
    public const string ButtonForegroundPressed = "ButtonForegroundPressed";
    public const string ButtonForegroundDisabled = "ButtonForegroundDisabled";
    public const string ButtonBackground = "ButtonBackground";
    public const string ButtonBackgroundPointerOver = "ButtonBackgroundPointerOver";
    public const string ButtonBackgroundPressed = "ButtonBackgroundPressed";
    public const string ButtonBackgroundDisabled = "ButtonBackgroundDisabled";
    public const string ButtonBorder = "ButtonBorderBrush";
    public const string ButtonBorderPointerOver = "ButtonBorderBrushPointerOver";
    public const string ButtonBorderPressed = "ButtonBorderBrushPressed";
    public const string ButtonBorderDisabled = "ButtonBorderBrushDisabled";
    /// <summary>
    /// Accent buttons repeat the same twelve-key pattern under the AccentButton prefix, so they are
    /// themed apart from plain buttons.
    /// </summary>
    public const string AccentButtonForeground = "AccentButtonForeground";
    public const string AccentButtonForegroundPointerOver = "AccentButtonForegroundPointerOver";
    public const string AccentButtonForegroundPressed = "AccentButtonForegroundPressed";
    public const string AccentButtonForegroundDisabled = "AccentButtonForegroundDisabled";
    public const string AccentButtonBackground = "AccentButtonBackground";
    public const string AccentButtonBackgroundPointerOver = "AccentButtonBackgroundPointerOver";
    public const string AccentButtonBackgroundPressed = "AccentButtonBackgroundPressed";
    public const string AccentButtonBackgroundDisabled = "AccentButtonBackgroundDisabled";
    public const string AccentButtonBorder = "AccentButtonBorderBrush";
    public const string AccentButtonBorderPointerOver = "AccentButtonBorderBrushPointerOver";
    public const string AccentButtonBorderPressed = "AccentButtonBorderBrushPressed";
    public const string AccentButtonBorderDisabled = "AccentButtonBorderBrushDisabled";
    /// <summary>
    /// Toggle buttons multiply the four interaction states by three check states: unchecked,
    /// Checked and Indeterminate. That gives twelve keys each for foreground, background and
    /// border, thirty-six in all. Unchecked keys carry no check word, so ToggleButtonForeground
    /// with no suffix is the unchecked resting brush.
    /// </summary>
    public const string ToggleForeground = "ToggleButtonForeground";
    public const string ToggleForegroundPointerOver = "ToggleButtonForegroundPointerOver";
    public const string ToggleForegroundPressed = "ToggleButtonForegroundPressed";
    public const string ToggleForegroundDisabled = "ToggleButtonForegroundDisabled";
    /// <summary>
    /// In the value text the check state comes before the interaction state, as in
    /// ToggleButtonForegroundCheckedPointerOver. Swapping those words gives a key no template
    /// reads.
    /// </summary>
    public const string ToggleForegroundChecked = "ToggleButtonForegroundChecked";
    public const string ToggleForegroundCheckedPointerOver = "ToggleButtonForegroundCheckedPointerOver";
    public const string ToggleForegroundCheckedPressed = "ToggleButtonForegroundCheckedPressed";
    public const string ToggleForegroundCheckedDisabled = "ToggleButtonForegroundCheckedDisabled";
    /// <summary>
    /// Indeterminate keys hold the brushes for a toggle's third check state, with the same four
    /// interaction states as unchecked and checked.
    /// </summary>
    public const string ToggleForegroundIndeterminate = "ToggleButtonForegroundIndeterminate";
    public const string ToggleForegroundIndeterminatePointerOver = "ToggleButtonForegroundIndeterminatePointerOver";
    public const string ToggleForegroundIndeterminatePressed = "ToggleButtonForegroundIndeterminatePressed";
    public const string ToggleForegroundIndeterminateDisabled = "ToggleButtonForegroundIndeterminateDisabled";
    public const string ToggleBackground = "ToggleButtonBackground";
    public const string ToggleBackgroundPointerOver = "ToggleButtonBackgroundPointerOver";
    public const string ToggleBackgroundPressed = "ToggleButtonBackgroundPressed";
    public const string ToggleBackgroundDisabled = "ToggleButtonBackgroundDisabled";
    public const string ToggleBackgroundChecked = "ToggleButtonBackgroundChecked";
    public const string ToggleBackgroundCheckedPointerOver = "ToggleButtonBackgroundCheckedPointerOver";
    public const string ToggleBackgroundCheckedPressed = "ToggleButtonBackgroundCheckedPressed";
    public const string ToggleBackgroundCheckedDisabled = "ToggleButtonBackgroundCheckedDisabled";
    public const string ToggleBackgroundIndeterminate = "ToggleButtonBackgroundIndeterminate";
    public const string ToggleBackgroundIndeterminatePointerOver = "ToggleButtonBackgroundIndeterminatePointerOver";
    public const string ToggleBackgroundIndeterminatePressed = "ToggleButtonBackgroundIndeterminatePressed";
    public const string ToggleBackgroundIndeterminateDisabled = "ToggleButtonBackgroundIndeterminateDisabled";
    public const string ToggleBorder = "ToggleButtonBorderBrush";
    public const string ToggleBorderPointerOver = "ToggleButtonBorderBrushPointerOver";
    public const string ToggleBorderPressed = "ToggleButtonBorderBrushPressed";
    public const string ToggleBorderDisabled = "ToggleButtonBorderBrushDisabled";
    public const string ToggleBorderChecked = "ToggleButtonBorderBrushChecked";
    public const string ToggleBorderCheckedPointerOver = "ToggleButtonBorderBrushCheckedPointerOver";
    public const string ToggleBorderCheckedPressed = "ToggleButtonBorderBrushCheckedPressed";
    public const string ToggleBorderCheckedDisabled = "ToggleButtonBorderBrushCheckedDisabled";
    public const string ToggleBorderIndeterminate = "ToggleButtonBorderBrushIndeterminate";
    public const string ToggleBorderIndeterminatePointerOver = "ToggleButtonBorderBrushIndeterminatePointerOver";
    public const string ToggleBorderIndeterminatePressed = "ToggleButtonBorderBrushIndeterminatePressed";
    public const string ToggleBorderIndeterminateDisabled = "ToggleButtonBorderBrushIndeterminateDisabled";

    // Tab header brushes.
    public const string TabForegroundSelected = "TabItemHeaderForegroundSelected";
    /// <summary>
    /// Tab headers split by selection rather than by check state. Selected and unselected each have
    /// resting, PointerOver and Pressed keys, and a single Disabled key serves both. That gives
    /// seven keys each for foreground and background.
    /// </summary>
    public const string TabForegroundSelectedPointerOver = "TabItemHeaderForegroundSelectedPointerOver";
    public const string TabForegroundSelectedPressed = "TabItemHeaderForegroundSelectedPressed";
    public const string TabForegroundUnselected = "TabItemHeaderForegroundUnselected";
    public const string TabForegroundUnselectedPointerOver = "TabItemHeaderForegroundUnselectedPointerOver";
    public const string TabForegroundUnselectedPressed = "TabItemHeaderForegroundUnselectedPressed";
    public const string TabForegroundDisabled = "TabItemHeaderForegroundDisabled";
    public const string TabBackgroundSelected = "TabItemHeaderBackgroundSelected";
    public const string TabBackgroundSelectedPointerOver = "TabItemHeaderBackgroundSelectedPointerOver";
    public const string TabBackgroundSelectedPressed = "TabItemHeaderBackgroundSelectedPressed";
    public const string TabBackgroundUnselected = "TabItemHeaderBackgroundUnselected";
    public const string TabBackgroundUnselectedPointerOver = "TabItemHeaderBackgroundUnselectedPointerOver";
    public const string TabBackgroundUnselectedPressed = "TabItemHeaderBackgroundUnselectedPressed";
    public const string TabBackgroundDisabled = "TabItemHeaderBackgroundDisabled";
    /// <summary>
    /// The selected pipe fill is the only tab key that is neither a foreground nor a background,
    /// and it has no state variants.
    /// </summary>
    public const string TabSelectedPipeFill = "TabItemHeaderSelectedPipeFill";

    // Selector (ComboBox) field, drop-down and item brushes.
    public const string SelectorForeground = "ComboBoxForeground";
    /// <summary>
    /// The ComboBox keys sit under Selector names. Its foreground states are Focused and
    /// FocusedPressed rather than the PointerOver and Pressed used for buttons, so each property
    /// has its own suffix set and must be copied exactly as listed.
    /// </summary>
    public const string SelectorForegroundFocused = "ComboBoxForegroundFocused";
    public const string SelectorForegroundFocusedPressed = "ComboBoxForegroundFocusedPressed";
    public const string SelectorForegroundDisabled = "ComboBoxForegroundDisabled";
    public const string SelectorBackground = "ComboBoxBackground";
    public const string SelectorBackgroundPointerOver = "ComboBoxBackgroundPointerOver";
    public const string SelectorBackgroundPressed = "ComboBoxBackgroundPressed";
    public const string SelectorBackgroundDisabled = "ComboBoxBackgroundDisabled";
    /// <summary>
    /// ComboBoxBackgroundUnfocused is a separate key from the resting ComboBoxBackground; both
    /// exist side by side.
    /// </summary>
    public const string SelectorBackgroundUnfocused = "ComboBoxBackgroundUnfocused";
    public const string SelectorBorder = "ComboBoxBorderBrush";
    public const string SelectorBorderPointerOver = "ComboBoxBorderBrushPointerOver";
    public const string SelectorBorderPressed = "ComboBoxBorderBrushPressed";
    public const string SelectorBorderDisabled = "ComboBoxBorderBrushDisabled";
    /// <summary>
    /// The two inner-border fields map to keys beginning ComboBoxBackgroundBorderBrush, not
    /// ComboBoxBorderBrush. They are different resources from the four outer border keys above, and
    /// they vary by Focused and Unfocused instead of by interaction state.
    /// </summary>
    public const string SelectorInnerBorderFocused = "ComboBoxBackgroundBorderBrushFocused";
    public const string SelectorInnerBorderUnfocused = "ComboBoxBackgroundBorderBrushUnfocused";
    /// <summary>
    /// ComboBox placeholder keys spell PlaceHolder with a capital H. The field names normalise it
    /// to Placeholder, but the values must keep the capital.
    /// </summary>
    public const string SelectorPlaceholder = "ComboBoxPlaceHolderForeground";
    public const string SelectorPlaceholderFocusedPressed = "ComboBoxPlaceHolderForegroundFocusedPressed";
    /// <summary>
    /// The drop-down background and border are one key each, with no state variants.
    /// </summary>
    public const string SelectorDropDownBackground = "ComboBoxDropDownBackground";
    public const string SelectorDropDownBorder = "ComboBoxDropDownBorderBrush";
    /// <summary>
    /// The glyph keys use resting, Focused, FocusedPressed and Disabled, the same suffixes as the
    /// ComboBox foreground rather than its background.
    /// </summary>
    public const string SelectorGlyph = "ComboBoxDropDownGlyphForeground";
    public const string SelectorGlyphFocused = "ComboBoxDropDownGlyphForegroundFocused";
    public const string SelectorGlyphFocusedPressed = "ComboBoxDropDownGlyphForegroundFocusedPressed";
    public const string SelectorGlyphDisabled = "ComboBoxDropDownGlyphForegroundDisabled";
    /// <summary>
    /// Item keys cross unselected and Selected with resting, PointerOver, Pressed and Disabled,
    /// giving eight foreground and eight background keys. In each value Selected comes before the
    /// interaction word.
    /// </summary>
    public const string SelectorItemForeground = "ComboBoxItemForeground";
    public const string SelectorItemForegroundPointerOver = "ComboBoxItemForegroundPointerOver";
    public const string SelectorItemForegroundPressed = "ComboBoxItemForegroundPressed";
    public const string SelectorItemForegroundSelected = "ComboBoxItemForegroundSelected";
    public const string SelectorItemForegroundSelectedPointerOver = "ComboBoxItemForegroundSelectedPointerOver";
    public const string SelectorItemForegroundSelectedPressed = "ComboBoxItemForegroundSelectedPressed";
    public const string SelectorItemForegroundDisabled = "ComboBoxItemForegroundDisabled";
    public const string SelectorItemForegroundSelectedDisabled = "ComboBoxItemForegroundSelectedDisabled";
    public const string SelectorItemBackground = "ComboBoxItemBackground";
    public const string SelectorItemBackgroundPointerOver = "ComboBoxItemBackgroundPointerOver";
    public const string SelectorItemBackgroundPressed = "ComboBoxItemBackgroundPressed";
    public const string SelectorItemBackgroundSelected = "ComboBoxItemBackgroundSelected";
    public const string SelectorItemBackgroundSelectedPointerOver = "ComboBoxItemBackgroundSelectedPointerOver";
    public const string SelectorItemBackgroundSelectedPressed = "ComboBoxItemBackgroundSelectedPressed";
    public const string SelectorItemBackgroundDisabled = "ComboBoxItemBackgroundDisabled";
    public const string SelectorItemBackgroundSelectedDisabled = "ComboBoxItemBackgroundSelectedDisabled";

    // Keyboard focus ring.
    public const string FocusVisualPrimary = "SystemControlFocusVisualPrimaryBrush";
    /// <summary>
    /// The focus ring uses a primary and a secondary brush. Both sit under the SystemControl prefix
    /// rather than a control name, so neither is tied to one control type.
    /// </summary>
    public const string FocusVisualSecondary = "SystemControlFocusVisualSecondaryBrush";

    // ToggleSwitch brushes.
    public const string SwitchContainer = "ToggleSwitchContainerBackground";
    /// <summary>
    /// ToggleSwitch keys sit under Switch names. The values say Fill where the field names say
    /// Track, and KnobFill where they say Knob.
    /// </summary>
    public const string SwitchContainerPointerOver = "ToggleSwitchContainerBackgroundPointerOver";
    public const string SwitchContainerPressed = "ToggleSwitchContainerBackgroundPressed";
    public const string SwitchContentForeground = "ToggleSwitchContentForeground";
    public const string SwitchHeaderForegroundDisabled = "ToggleSwitchHeaderForegroundDisabled";
    /// <summary>
    /// Track keys split into off and on, each with resting, PointerOver and Pressed. Only the on
    /// track also has a Disabled key in this class.
    /// </summary>
    public const string SwitchTrackOff = "ToggleSwitchFillOff";
    public const string SwitchTrackOffPointerOver = "ToggleSwitchFillOffPointerOver";
    public const string SwitchTrackOffPressed = "ToggleSwitchFillOffPressed";
    public const string SwitchTrackOn = "ToggleSwitchFillOn";
    public const string SwitchTrackOnPointerOver = "ToggleSwitchFillOnPointerOver";
    public const string SwitchTrackOnPressed = "ToggleSwitchFillOnPressed";
    public const string SwitchTrackOnDisabled = "ToggleSwitchFillOnDisabled";
    /// <summary>
    /// Knob and stroke keys each have all four states for off and for on, eight keys apiece.
    /// </summary>
    public const string SwitchKnobOff = "ToggleSwitchKnobFillOff";
    public const string SwitchKnobOffPointerOver = "ToggleSwitchKnobFillOffPointerOver";
    public const string SwitchKnobOffPressed = "ToggleSwitchKnobFillOffPressed";
    public const string SwitchKnobOffDisabled = "ToggleSwitchKnobFillOffDisabled";
    public const string SwitchKnobOn = "ToggleSwitchKnobFillOn";
    public const string SwitchKnobOnPointerOver = "ToggleSwitchKnobFillOnPointerOver";
    public const string SwitchKnobOnPressed = "ToggleSwitchKnobFillOnPressed";
    public const string SwitchKnobOnDisabled = "ToggleSwitchKnobFillOnDisabled";
    public const string SwitchStrokeOff = "ToggleSwitchStrokeOff";
    public const string SwitchStrokeOffPointerOver = "ToggleSwitchStrokeOffPointerOver";
    public const string SwitchStrokeOffPressed = "ToggleSwitchStrokeOffPressed";
    public const string SwitchStrokeOffDisabled = "ToggleSwitchStrokeOffDisabled";
    public const string SwitchStrokeOn = "ToggleSwitchStrokeOn";
    public const string SwitchStrokeOnPointerOver = "ToggleSwitchStrokeOnPointerOver";
    public const string SwitchStrokeOnPressed = "ToggleSwitchStrokeOnPressed";
    public const string SwitchStrokeOnDisabled = "ToggleSwitchStrokeOnDisabled";

    // Expander header, content and chevron brushes.
    public const string GroupHeaderBackground = "ExpanderHeaderBackground";
    /// <summary>
    /// Expander keys sit under Group names. Header background, foreground and border each have
    /// resting, PointerOver, Pressed and Disabled keys.
    /// </summary>
    public const string GroupHeaderBackgroundPointerOver = "ExpanderHeaderBackgroundPointerOver";
    public const string GroupHeaderBackgroundPressed = "ExpanderHeaderBackgroundPressed";
    public const string GroupHeaderBackgroundDisabled = "ExpanderHeaderBackgroundDisabled";
    public const string GroupHeaderForeground = "ExpanderHeaderForeground";
    public const string GroupHeaderForegroundPointerOver = "ExpanderHeaderForegroundPointerOver";
    public const string GroupHeaderForegroundPressed = "ExpanderHeaderForegroundPressed";
    public const string GroupHeaderForegroundDisabled = "ExpanderHeaderForegroundDisabled";
    public const string GroupHeaderBorder = "ExpanderHeaderBorderBrush";
    public const string GroupHeaderBorderPointerOver = "ExpanderHeaderBorderBrushPointerOver";
    public const string GroupHeaderBorderPressed = "ExpanderHeaderBorderBrushPressed";
    public const string GroupHeaderBorderDisabled = "ExpanderHeaderBorderBrushDisabled";
    /// <summary>
    /// The content area has only a background key and a border key, with no state variants.
    /// </summary>
    public const string GroupContentBackground = "ExpanderContentBackground";
    public const string GroupContentBorder = "ExpanderContentBorderBrush";
    /// <summary>
    /// Chevron keys repeat the header's twelve-key pattern for the chevron's background, foreground
    /// and border.
    /// </summary>
    public const string GroupChevronBackground = "ExpanderChevronBackground";
    public const string GroupChevronBackgroundPointerOver = "ExpanderChevronBackgroundPointerOver";
    public const string GroupChevronBackgroundPressed = "ExpanderChevronBackgroundPressed";
    public const string GroupChevronBackgroundDisabled = "ExpanderChevronBackgroundDisabled";
    public const string GroupChevronForeground = "ExpanderChevronForeground";
    public const string GroupChevronForegroundPointerOver = "ExpanderChevronForegroundPointerOver";
    public const string GroupChevronForegroundPressed = "ExpanderChevronForegroundPressed";
    public const string GroupChevronForegroundDisabled = "ExpanderChevronForegroundDisabled";
    public const string GroupChevronBorder = "ExpanderChevronBorderBrush";
    public const string GroupChevronBorderPointerOver = "ExpanderChevronBorderBrushPointerOver";
    public const string GroupChevronBorderPressed = "ExpanderChevronBorderBrushPressed";
    public const string GroupChevronBorderDisabled = "ExpanderChevronBorderBrushDisabled";
}
