/*
 * Builds the whole settings screen in code and binds every value to the DataContext, so the view
 * holds no settings state of its own. InitializeComponent registers class-based styles, then
 * stacks one bordered section per topic in on-screen order. It wraps the stack in a vertical
 * scroller and attaches a single NameScope that the section builders have filled with control
 * names. Some sections rebind their DataContext to a child object (Crt, FirstRun, PhoneThrottles),
 * so paths inside them resolve against that object. The small static helpers at the end turn a
 * label and a property path into a styled, bound control.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using RenvaTor.Presentation.FirstRun;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The screen is built in code (no .axaml stands for it). The model comes from SettingsSurface, which sets
    /// the DataContext; the other version's attach and autosave handlers stand in SettingsView.Autosave.axaml.cs.
    /// </summary>
    public SettingsView()
    {
        // Only builds the control tree; the bindings stay unresolved until a DataContext arrives,
        // so nothing here reads the model.
        InitializeComponent();
    }

    /// <summary>
    /// Sections are appended in the order they appear on screen. The builders that take the
    /// NameScope register named controls in it while they run, which is why the scope is attached
    /// to the view and completed only after every section is built.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();
        AddStyles();

        var page = new StackPanel
        {
            Width = 640,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 36, 0, 40),
        };

        var title = new TextBlock
        {
            Text = "Settings",
            FontSize = 32,
            FontWeight = FontWeight.Light,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        title.Bind(TextBlock.ForegroundProperty, Dyn("RspCream"));
        page.Children.Add(title);

        page.Children.Add(BuildDisplaySection(names));
        page.Children.Add(BuildAudioSection());
        page.Children.Add(BuildFirstRunSection(names));
        page.Children.Add(BuildPhoneThrottleSection());
        page.Children.Add(BuildLanguageSection());
        page.Children.Add(BuildClockSection(names));
        page.Children.Add(BuildNetworkSection());

        var footer = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        footer.Bind(TextBlock.TextProperty, Bound("VersionText"));
        footer.Bind(TextBlock.ForegroundProperty, Dyn("RspCreamDim"));
        page.Children.Add(footer);

        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = page,
        };
        scroller.Bind(TemplatedControl.BackgroundProperty, Dyn("RspNavy"));
        Content = scroller;

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Defines the classes that the helper methods put on controls: "primary" from PrimaryButton,
    /// "link" from LinkButton, "section" from Section and SectionTitle, and "label" from Label.
    /// Brushes come through Dyn, so they follow resource changes at runtime instead of being fixed
    /// at build time.
    /// </summary>
    private void AddStyles()
    {
        // Padding of (20, 9) means 20 left and right and 9 top and bottom.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dyn("RspAccent")),
                new Setter(TemplatedControl.ForegroundProperty, Dyn("RspNavy")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 9)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // Has no class filter, so it recolours every CheckBox in the view, including ones made by
        // Check.
        Styles.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Dyn("RspCream")),
            }
        });
        // Strips the button chrome so a link button reads as small dim text. The zero padding lets
        // it line up with neighbouring text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.ForegroundProperty, Dyn("RspCreamDim")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // Targets the ContentPresenter inside the template of a hovered link button. Setting the
        // presenter's background here keeps the hover from painting a button background, and the
        // text turns from dim to full cream.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(TextBlock.ForegroundProperty, Dyn("RspCream")),
            }
        });
        // Shares the class name "section" with the TextBlock style below; each selector is tied to
        // its type, so a bordered card and a title both classed "section" receive different
        // setters.
        Styles.Add(new Style(x => x.OfType<Border>().Class("section"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dyn("RspGlass")),
                new Setter(Border.BorderBrushProperty, Dyn("RspGlassBorder")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Decorator.PaddingProperty, new Thickness(20)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 14)),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, Dyn("RspCreamDim")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4)),
            }
        });
        // Applied by SectionTitle; the 12 bottom margin keeps the gap to the first field when the
        // body's own Spacing is smaller.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 15d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Dyn("RspCream")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 12)),
            }
        });
    }

    /// <summary>
    /// Takes the NameScope only to register the virtual-signals checkbox under a fixed name.
    /// </summary>
    private Border BuildDisplaySection(NameScope names)
    {
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(SectionTitle("Display & Era"));

        var uiModes = Combo("InterfaceStyles", "SelectedStyle");
        // Pressing Enter while the combo has focus runs SaveCommand from the combo's own
        // DataContext, so the style can be saved without reaching the button.
        uiModes.KeyBindings.Add(EnterRuns(uiModes, "SaveCommand"));
        body.Children.Add(Field("Interface style", uiModes));

        // Wraps the terminal-only options in a panel whose IsEnabled follows IsTerminalMode.
        // Disabling the panel greys out and blocks every child inside it at once, so no child
        // needs its own binding.
        var terminal = new StackPanel();
        terminal.Bind(InputElement.IsEnabledProperty, Bound("IsTerminalMode"));
        terminal.Children.Add(Label("Terminal phosphor (Terminal style only)"));
        var phosphors = Combo("PhosphorColors", "SelectedPhosphor");
        phosphors.KeyBindings.Add(EnterRuns(phosphors, "SaveCommand"));
        terminal.Children.Add(phosphors);
        var crt = Check("CRT effects (scanlines, flicker)", "CrtEffects");
        crt.Margin = new Thickness(0, 8, 0, 0);
        terminal.Children.Add(crt);
        terminal.Children.Add(Check("Uppercase terminal text", "UppercaseMode"));
        body.Children.Add(terminal);

        // Nested inside the display section; its contents bind to the Crt object rather than the
        // main model.
        body.Children.Add(BuildCrtTuning());

        // Check uses the default binding mode, which for IsChecked is two-way, so toggling writes
        // ShowVirtualSignals straight back to the model.
        var virtualSignals = Named(names, "SettingsShowVirtualSignals", Check("Show virtual signals", "ShowVirtualSignals"));
        var hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Signals with no hardware, such as the entry and exit signals at each block end. They still work when hidden.",
        };
        hint.Classes.Add("hint");
        // Groups the checkbox with its hint so the body's 12 spacing falls around the pair, not
        // between them.
        body.Children.Add(new StackPanel { Children = { virtualSignals, hint } });

        var save = PrimaryButton("Save display preferences");
        save.HorizontalAlignment = HorizontalAlignment.Right;
        // The "!" prefix negates the bound value, so the button is enabled only while IsBusy is
        // false.
        save.Bind(InputElement.IsEnabledProperty, Bound("!IsBusy"));
        save.Bind(Button.CommandProperty, Bound("SaveCommand"));
        // IsDefault lets Enter click this button when no focused control has handled the key
        // first.
        save.IsDefault = true;
        body.Children.Add(save);

        var section = Section(body);
        // A local Margin overrides the style's (0,0,0,14); only the first section adds 20 on top
        // to separate it from the page title.
        section.Margin = new Thickness(0, 20, 0, 14);
        return section;
    }

    private Border BuildCrtTuning()
    {
        var body = new StackPanel { Spacing = 10 };
        // From here on, every Bound path inside this panel resolves on the Crt object, so
        // "ScanlineIntensity" means Crt.ScanlineIntensity.
        body.Bind(StyledElement.DataContextProperty, Bound("Crt"));

        var heading = new TextBlock { Text = "CRT tuning", FontWeight = FontWeight.SemiBold };
        heading.Bind(TextBlock.ForegroundProperty, Dyn("RspCream"));
        body.Children.Add(heading);

        // Ranges the user can drag: intensities 0 to 1, spacing 1 to 8 pixels. RangeBase.Value
        // binds two-way by default, so dragging writes back.
        body.Children.Add(Field("Scanline intensity", RangeSlider(0, 1, "ScanlineIntensity")));
        body.Children.Add(Field("Scanline spacing (px)", RangeSlider(1, 8, "ScanlineSpacing")));
        body.Children.Add(Check("Phosphor flicker", "FlickerEnabled"));

        // The flicker slider is capped at 0.2, a fifth of the other intensity ranges. It is
        // disabled, not hidden, whenever FlickerEnabled is false.
        var flicker = Field("Flicker intensity", RangeSlider(0, 0.2, "FlickerIntensity"));
        flicker.Bind(InputElement.IsEnabledProperty, Bound("FlickerEnabled"));
        body.Children.Add(flicker);

        body.Children.Add(Field("Vignette intensity", RangeSlider(0, 1, "VignetteIntensity")));

        var notice = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        // The notice shows only while HasCrtNotice is true, so an empty CrtNotice never leaves a
        // blank gap.
        notice.Bind(Visual.IsVisibleProperty, Bound("HasCrtNotice"));
        notice.Bind(TextBlock.ForegroundProperty, Dyn("RspAccent"));
        notice.Bind(TextBlock.TextProperty, Bound("CrtNotice"));
        body.Children.Add(notice);

        var reset = new Button { Content = "Reset CRT to defaults", HorizontalAlignment = HorizontalAlignment.Left };
        reset.Bind(Button.CommandProperty, Bound("ResetCrtCommand"));
        body.Children.Add(reset);

        var panel = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 4, 0, 0),
            Child = body,
        };
        // The border's DataContext is not rebound (only its child body is), so IsCrtTuningVisible
        // resolves on the outer settings model, not on Crt.
        panel.Bind(Visual.IsVisibleProperty, Bound("IsCrtTuningVisible"));
        panel.Bind(Border.BackgroundProperty, Dyn("RspGlass"));
        panel.Bind(Border.BorderBrushProperty, Dyn("RspGlassBorder"));
        return panel;
    }

    private Border BuildAudioSection()
    {
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(SectionTitle("Audio & Accessibility"));
        // Volume runs 0 to 100, on a different scale from the 0 to 1 CRT intensities.
        body.Children.Add(Field("Master volume", RangeSlider(0, 100, "MasterVolume")));
        body.Children.Add(Check("High-contrast mode", "HighContrast"));
        return Section(body);
    }

    private Border BuildFirstRunSection(NameScope names)
    {
        var body = new StackPanel { Spacing = 10 };
        // Paths inside the body resolve on the FirstRun object: Summary, Lines, Note and the
        // commands.
        body.Bind(StyledElement.DataContextProperty, Bound("FirstRun"));

        // Two columns: the title takes the remaining width ("*") and the Refresh link takes only
        // what it needs ("Auto"), keeping the link against the right edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = SectionTitle("Time to First Train");
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        var refresh = LinkButton("Refresh");
        Grid.SetColumn(refresh, 1);
        refresh.Bind(Button.CommandProperty, Bound("RefreshCommand"));
        header.Children.Add(refresh);
        body.Children.Add(header);

        var summary = Named(names, "FirstRunSummary", new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 });
        summary.Bind(TextBlock.TextProperty, Bound("Summary"));
        summary.Bind(TextBlock.ForegroundProperty, Dyn("RspCream"));
        body.Children.Add(summary);

        // The template ignores both of its arguments and builds a fresh control per line. The item
        // itself becomes that control's DataContext, so bindings in it resolve on each
        // FirstRunLine.
        var lines = Named(names, "FirstRunLines", new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<FirstRunLine>((_, _) => BuildFirstRunLine()),
        });
        lines.Bind(ItemsControl.ItemsSourceProperty, Bound("Lines"));
        body.Children.Add(lines);

        var privacy = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Text = "Counted from Sign in on this computer. Only the times and the number of clicks are kept; nothing you type is.",
        };
        privacy.Bind(TextBlock.ForegroundProperty, Dyn("RspCreamDim"));
        body.Children.Add(privacy);

        var warning = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        warning.Bind(TextBlock.TextProperty, Bound("Note"));
        // Visibility comes from HasNote rather than from Note, so the model decides when an empty
        // or stale note is hidden.
        warning.Bind(Visual.IsVisibleProperty, Bound("HasNote"));
        warning.Bind(TextBlock.ForegroundProperty, Dyn("RspAccent"));
        body.Children.Add(warning);

        var section = Named(names, "FirstRunSection", Section(body));
        // Binds on the outer Border, which still carries the main model as DataContext, so the
        // path has to reach through FirstRun explicitly.
        section.Bind(Visual.IsVisibleProperty, Bound("FirstRun.IsAvailable"));
        return section;
    }

    private Border BuildPhoneThrottleSection()
    {
        var body = new StackPanel { Spacing = 12 };
        // Paths below resolve on the PhoneThrottles object. The section Border itself has no
        // visibility binding, so the title and status text stay visible even when the options do
        // not.
        body.Bind(StyledElement.DataContextProperty, Bound("PhoneThrottles"));
        body.Children.Add(SectionTitle("Phone Throttles"));

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        status.Bind(TextBlock.TextProperty, Bound("StatusText"));
        status.Bind(TextBlock.ForegroundProperty, Dyn("RspCream"));
        body.Children.Add(status);

        var options = new StackPanel { Spacing = 12 };
        // When IsAvailable is false, only StatusText remains, which lets the status explain why
        // the options are missing.
        options.Bind(Visual.IsVisibleProperty, Bound("IsAvailable"));
        options.Children.Add(Check("Serve throttles to phones on this network", "Enabled"));

        var address = Field("This computer's address", Combo("Addresses", "SelectedAddress"));
        address.Bind(InputElement.IsEnabledProperty, Bound("Enabled"));
        options.Children.Add(address);

        // Limits the value to valid TCP port numbers, 1 through 65535, stepping by one;
        // FormatString "0" shows whole numbers with no decimals.
        var portBox = new NumericUpDown { Minimum = 1, Maximum = 65535, Increment = 1, FormatString = "0" };
        portBox.Bind(NumericUpDown.ValueProperty, Bound("Port", BindingMode.TwoWay));
        var port = Field("Port", portBox);
        // Address and port are disabled rather than hidden while serving is off, so their values
        // stay readable.
        port.Bind(InputElement.IsEnabledProperty, Bound("Enabled"));
        options.Children.Add(port);

        var explain = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Text = "A phone opens this address in its browser, accepts the certificate once, and enters the code from Crew Management. Throttles from a phone follow the same safety rules as every other throttle.",
        };
        explain.Bind(TextBlock.ForegroundProperty, Dyn("RspCreamDim"));
        options.Children.Add(explain);

        var save = PrimaryButton("Save");
        save.HorizontalAlignment = HorizontalAlignment.Left;
        save.Bind(Button.CommandProperty, Bound("SaveCommand"));
        options.Children.Add(save);

        // Pending and failure messages each use their own Has* flag, so both, one or neither can
        // show at once.
        var saved = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        saved.Bind(TextBlock.TextProperty, Bound("PendingText"));
        saved.Bind(Visual.IsVisibleProperty, Bound("HasPendingText"));
        saved.Bind(TextBlock.ForegroundProperty, Dyn("RspAccent"));
        options.Children.Add(saved);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        error.Bind(TextBlock.TextProperty, Bound("FailureText"));
        error.Bind(Visual.IsVisibleProperty, Bound("HasFailureText"));
        error.Bind(TextBlock.ForegroundProperty, Dyn("RspError"));
        options.Children.Add(error);

        body.Children.Add(options);
        return Section(body);
    }

    private Border BuildLanguageSection()
    {
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(SectionTitle("Language & Startup"));
        body.Children.Add(Field("Language", Combo("Languages", "SelectedLanguage")));
        body.Children.Add(Field("On startup", Combo("StartupActions", "SelectedStartup")));

        var note = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Text = "Audio, accessibility, language, and startup are stored on this device for now — synced preferences are coming.",
        };
        note.Bind(TextBlock.ForegroundProperty, Dyn("RspCreamDim"));
        body.Children.Add(note);
        return Section(body);
    }

    /// <summary>
    /// Every bindable control here resolves on the main model. The section as a whole is hidden
    /// when IsClockSectionVisible is false.
    /// </summary>
    private Border BuildClockSection(NameScope names)
    {
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(SectionTitle("Date & Time"));

        var headline = Named(names, "ClockReadinessHeadline", new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 });
        headline.Bind(TextBlock.TextProperty, Bound("ClockReadinessMessage"));
        headline.Bind(TextBlock.ForegroundProperty, Dyn("RspCream"));
        body.Children.Add(headline);

        var shownText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 16, FontWeight = FontWeight.SemiBold };
        shownText.Bind(TextBlock.TextProperty, Bound("ShownClockText"));
        shownText.Bind(TextBlock.ForegroundProperty, Dyn("RspCream"));
        // The clock value sits in a named card that is shown only when ShowsClockValue is true,
        // apart from the readiness headline above it.
        var shown = Named(names, "ShownClockValue", new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12),
            Child = new StackPanel { Spacing = 2, Children = { Label("This computer says it is"), shownText } },
        });
        shown.Bind(Visual.IsVisibleProperty, Bound("ShowsClockValue"));
        shown.Bind(Border.BackgroundProperty, Dyn("RspGlass"));
        shown.Bind(Border.BorderBrushProperty, Dyn("RspGlassBorder"));
        body.Children.Add(shown);

        var confirm = new StackPanel { Spacing = 8 };
        confirm.Bind(Visual.IsVisibleProperty, Bound("OffersClockConfirmation"));
        // Enter pressed on any child whose key press reaches this panel, such as the note box,
        // runs the submit command from the panel's DataContext.
        confirm.KeyBindings.Add(EnterRuns(confirm, "SubmitClockAttestationCommand"));

        var addNote = Named(names, "AddClockNoteLink", LinkButton("Add a note"));
        // The link and the note field bind to opposite values of IsClockNoteVisible, so exactly
        // one of them shows at a time.
        addNote.Bind(Visual.IsVisibleProperty, Bound("!IsClockNoteVisible"));
        addNote.HorizontalAlignment = HorizontalAlignment.Left;
        addNote.Bind(Button.CommandProperty, Bound("ShowClockNoteCommand"));
        confirm.Children.Add(addNote);

        var noteBox = new TextBox { PlaceholderText = "Anything worth recording alongside this" };
        noteBox.Bind(TextBox.TextProperty, Bound("ClockConfirmationNote", BindingMode.TwoWay));
        var note = Field("Note (optional)", noteBox);
        note.Bind(Visual.IsVisibleProperty, Bound("IsClockNoteVisible"));
        confirm.Children.Add(note);

        var confirmButton = Named(names, "ConfirmClockButton", PrimaryButton("The clock is correct"));
        confirmButton.HorizontalAlignment = HorizontalAlignment.Right;
        // Enabled state comes from CanSubmitClockAttestation, separate from the command, so the
        // button can grey out on a model rule.
        confirmButton.Bind(InputElement.IsEnabledProperty, Bound("CanSubmitClockAttestation"));
        confirmButton.Bind(Button.CommandProperty, Bound("SubmitClockAttestationCommand"));
        confirm.Children.Add(confirmButton);
        body.Children.Add(confirm);

        var nagText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, FontWeight = FontWeight.SemiBold };
        nagText.Bind(TextBlock.TextProperty, Bound("ClockAttestationNotice.Message"));
        nagText.Bind(TextBlock.ForegroundProperty, Dyn("RspAccent"));
        // Only the bottom edge has a border (thickness 0,0,0,2), giving the notice an accent
        // underline instead of a full frame.
        var nag = Named(names, "ClockAttestationNagNotice", new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 2),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 10),
            Child = nagText,
        });
        nag.Bind(Visual.IsVisibleProperty, Bound("HasClockAttestationNotice"));
        nag.Bind(Border.BackgroundProperty, Dyn("RspGlass"));
        nag.Bind(Border.BorderBrushProperty, Dyn("RspAccent"));
        body.Children.Add(nag);

        var actionStatus = Named(names, "ClockActionStatusText", new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 });
        actionStatus.Bind(TextBlock.TextProperty, Bound("ClockActionStatus"));
        // Uses a converter instead of a Has* flag: the status is hidden when ClockActionStatus is
        // null or an empty string, and shown for any other text.
        actionStatus.Bind(Visual.IsVisibleProperty, new Binding("ClockActionStatus") { Converter = StringConverters.IsNotNullOrEmpty });
        actionStatus.Bind(TextBlock.ForegroundProperty, Dyn("RspAccent"));
        body.Children.Add(actionStatus);

        var technical = new StackPanel { Spacing = 4 };
        var detailsToggle = LinkButton("Technical details");
        detailsToggle.HorizontalAlignment = HorizontalAlignment.Left;
        detailsToggle.Bind(Button.CommandProperty, Bound("ToggleClockTechnicalDetailCommand"));
        technical.Children.Add(detailsToggle);

        var details = new StackPanel { Spacing = 6 };
        // The detail block starts in whatever state IsClockTechnicalDetailVisible holds; the
        // toggle link above only runs the command, and the model flips the flag.
        details.Bind(Visual.IsVisibleProperty, Bound("IsClockTechnicalDetailVisible"));
        var detailText = Named(names, "ClockTechnicalDetailText", new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            FontFamily = new FontFamily("Monospace"),
        });
        detailText.Bind(TextBlock.TextProperty, Bound("ClockTechnicalDetail"));
        detailText.Bind(TextBlock.ForegroundProperty, Dyn("RspCreamDim"));
        details.Children.Add(detailText);

        var checkAgain = LinkButton("Check again now");
        checkAgain.HorizontalAlignment = HorizontalAlignment.Left;
        // Disabled while IsClockBusy is true, so a second check cannot start while one is still
        // running.
        checkAgain.Bind(InputElement.IsEnabledProperty, Bound("!IsClockBusy"));
        checkAgain.Bind(Button.CommandProperty, Bound("RefreshClockStatusCommand"));
        details.Children.Add(checkAgain);
        technical.Children.Add(details);
        body.Children.Add(technical);

        var section = Named(names, "ClockReadinessSection", Section(body));
        section.Bind(Visual.IsVisibleProperty, Bound("IsClockSectionVisible"));
        return section;
    }

    /// <summary>
    /// Static text only; unlike the other sections it has no bindings beyond its colour.
    /// </summary>
    private Border BuildNetworkSection()
    {
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(SectionTitle("Network"));

        var text = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Text = "Hardware connections are configured in Hardware Setup. The local engine sidecar runs on loopback when you operate a session.",
        };
        text.Bind(TextBlock.ForegroundProperty, Dyn("RspCreamDim"));
        body.Children.Add(text);
        return Section(body);
    }

    /// <summary>
    /// Resource lookups made through this follow the tree, so changing a theme resource such as
    /// "RspCream" updates every control bound to it.
    /// </summary>
    private static DynamicResourceExtension Dyn(string key) => new(key);

    /// <summary>
    /// Default mode defers to the target property's own default, which is how Check and RangeSlider
    /// get two-way bindings without asking for them.
    /// </summary>
    private static Binding Bound(string path, BindingMode mode = BindingMode.Default) => new(path) { Mode = mode };

    /// <summary>
    /// Sets Name and registers the same string in the shared scope, so lookups by name through the
    /// view find the control. It returns the control unchanged so calls can be nested inside
    /// expressions.
    /// </summary>
    private static T Named<T>(NameScope names, string name, T control) where T : StyledElement
    {
        control.Name = name;
        names.Register(name, control);
        return control;
    }

    /// <summary>
    /// Adding the "section" class pulls in the card look from AddStyles: background, border, radius
    /// 12, padding 20 and bottom margin 14.
    /// </summary>
    private static Border Section(Control child)
    {
        var section = new Border { Child = child };
        section.Classes.Add("section");
        return section;
    }

    private static TextBlock SectionTitle(string text)
    {
        var title = new TextBlock { Text = text };
        title.Classes.Add("section");
        return title;
    }

    private static TextBlock Label(string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("label");
        return label;
    }

    /// <summary>
    /// Stacks a dim label over its input with no spacing. Bindings set on the returned panel, such
    /// as IsEnabled or IsVisible, therefore act on label and input together.
    /// </summary>
    private static StackPanel Field(string label, Control input) => new() { Children = { Label(label), input } };

    /// <summary>
    /// Stretches to the section width. The selection binds two-way so that choosing an entry writes
    /// it back to the model.
    /// </summary>
    private static ComboBox Combo(string itemsPath, string selectedPath)
    {
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        combo.Bind(ItemsControl.ItemsSourceProperty, Bound(itemsPath));
        combo.Bind(SelectingItemsControl.SelectedItemProperty, Bound(selectedPath, BindingMode.TwoWay));
        return combo;
    }

    private static CheckBox Check(string text, string checkedPath)
    {
        var box = new CheckBox { Content = text };
        box.Bind(ToggleButton.IsCheckedProperty, Bound(checkedPath));
        return box;
    }

    private static Slider RangeSlider(double minimum, double maximum, string valuePath)
    {
        var slider = new Slider { Minimum = minimum, Maximum = maximum };
        slider.Bind(RangeBase.ValueProperty, Bound(valuePath));
        return slider;
    }

    private static Button PrimaryButton(string text)
    {
        var button = new Button { Content = text };
        button.Classes.Add("primary");
        return button;
    }

    private static Button LinkButton(string text)
    {
        var button = new Button { Content = text };
        button.Classes.Add("link");
        return button;
    }

    /// <summary>
    /// Binds the command rather than setting it, so it resolves from the DataContext of whichever
    /// panel holds the binding. A KeyBinding has no DataContext of its own, so the binding reads that
    /// panel's DataContext through it.
    /// </summary>
    private static KeyBinding EnterRuns(Control holder, string commandPath)
    {
        // Parses to the bare Enter key with no modifiers, so Shift+Enter or Ctrl+Enter do not
        // match.
        var binding = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        // For the clock panel the path becomes "DataContext.SubmitClockAttestationCommand"; if the
        // holder's DataContext changes later, the command follows it.
        binding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + commandPath) { Source = holder });
        return binding;
    }
}
