/*
 * Builds the settings screen's view model when the view is attached and persists its display
 * choices. On attach a new SettingsViewModel becomes the DataContext, then each settings area is
 * wired in turn. Autosave copies the CRT and virtual-signal values from the view model into
 * Config, then saves both the config and the preferences; the reset and Save actions both end in
 * that same path. Every handler that needs the view model returns early while it is still null.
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
    private SettingsViewModel? _vm;

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Each attach makes a new view model and replaces any earlier one; the Wire steps run only
        // after it is the DataContext.
        _vm = new SettingsViewModel();
        DataContext = _vm;
        WireAppPreferences();
        WireHardwareSetup();
        WireManualOverride();
        WireMapLookAndFeel();
        WireStorage();
        WireCrew();
        WireEra();
        WireNetwork();
        WireClock();
        WireLanguage();
        WireFirstRun();
    }

    private void OnAutosave(object? sender, RoutedEventArgs e) => Autosave();

    private void Autosave()
    {
        // A handler can fire before the view is attached; with no view model there is nothing to
        // copy, so nothing is saved.
        if (_vm is null) return;
        Config.CrtEnabled = _vm.CrtEnabled;
        Config.CrtScanlinesEnabled = _vm.CrtScanlinesEnabled;
        Config.CrtFlickerEnabled = _vm.CrtFlickerEnabled;
        Config.CrtUppercaseEnabled = _vm.CrtUppercaseEnabled;
        Config.CrtIntensity = _vm.CrtIntensity;
        Config.CrtScanlineSpacing = _vm.CrtScanlineSpacing;
        Config.CrtFlickerAmount = _vm.CrtFlickerAmount;
        Config.CrtVignetteAmount = _vm.CrtVignetteAmount;
        Config.ShowVirtualSignals = _vm.ShowVirtualSignals;
        // Called only after Config already holds the new values.
        _vm.DirtyStateChanged();
        _config?.Save();
        Prefs?.Save();
    }

    private void OnUiModeChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The phosphor is applied only when Terminal is selected and both Phosphor and Prefs
        // exist; other modes leave it as it is.
        if (_vm?.SelectedUiMode == "Terminal" && Phosphor is not null && Prefs is not null)
        {
            Phosphor.Apply(Prefs.TerminalPhosphor);
        }
    }

    private void OnPreviewCurrent(object? sender, RoutedEventArgs e)
    {
        if (Phosphor is null) return;
        // Fallback order: the view model's selection, then the stored terminal phosphor, then
        // "phosphor_green".
        var key = _vm?.SelectedPhosphorKey ?? Prefs?.TerminalPhosphor ?? "phosphor_green";
        Phosphor.Apply(key);
    }

    private void OnResetCrt(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // These defaults go through Autosave straight away, so a reset is persisted without
        // pressing Save.
        _vm.CrtEnabled = false;
        _vm.CrtScanlinesEnabled = true;
        _vm.CrtFlickerEnabled = true;
        _vm.CrtUppercaseEnabled = false;
        _vm.CrtIntensity = 0.62;
        _vm.CrtScanlineSpacing = 2.2;
        _vm.CrtFlickerAmount = 0.045;
        _vm.CrtVignetteAmount = 0.28;
        Autosave();
    }

    // Save display preferences — the one unmistakable save action.
    // The individual controls still autosave as they change; this is
    // the explicit confirmation the operator expects when finished.
    private void OnSaveDisplayPreferences(object? sender, RoutedEventArgs e)
    {
        Autosave();
        SaveAudioAccessibilityLanguage();
        var btn = sender as Button;
        if (btn is null) return;
        var prev = btn.Content;
        btn.Content = "Saved";
        // The timer fires once after 1400 ms, since a period of Infinite means no repeat. Its
        // callback runs off the UI thread, so restoring the button's content is posted to the
        // dispatcher.
        var t = new System.Threading.Timer(_ => Dispatcher.UIThread.Post(() =>
        {
            btn.Content = prev;
        }), null, 1400, System.Threading.Timeout.Infinite);
    }
}
