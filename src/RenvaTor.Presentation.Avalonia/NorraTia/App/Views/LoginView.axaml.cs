/*
 * Expands one named setup section at a time, collapsing the others, in response to either a button
 * click whose Tag names the section or the bound account view model raising
 * ControlMeasurementsOpened. The second path opens TrackMeasurementsDisclosure. The view keeps at
 * most one subscription to its current view model: it moves the subscription when the data context
 * changes or the view is reattached, and drops it on detach.
 */
using System;
using System.Linq;
using NorraTia.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace NorraTia.App.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// Remembered so the handler can be removed from the same instance before switching or on
    /// detach.
    /// </summary>
    private UserAccountViewModel? measurementNavigationModel;

    public LoginView()
    {
        InitializeComponent();
        // Both events call the same method, which unsubscribes first, so repeated firing still
        // leaves a single subscription.
        DataContextChanged += (_, _) => ObserveMeasurementNavigation();
        AttachedToVisualTree += (_, _) => ObserveMeasurementNavigation();
        DetachedFromVisualTree += (_, _) =>
        {
            if (measurementNavigationModel is not null)
                measurementNavigationModel.ControlMeasurementsOpened -= OnControlMeasurementsOpened;
            measurementNavigationModel = null;
        };
    }

    private void ObserveMeasurementNavigation()
    {
        if (measurementNavigationModel is not null)
            measurementNavigationModel.ControlMeasurementsOpened -= OnControlMeasurementsOpened;
        // A null or differently typed DataContext leaves nothing subscribed.
        measurementNavigationModel = DataContext as UserAccountViewModel;
        if (measurementNavigationModel is not null)
            measurementNavigationModel.ControlMeasurementsOpened += OnControlMeasurementsOpened;
    }

    private void OnControlMeasurementsOpened()
        => Dispatcher.UIThread.Post(() =>
        {
            // The work is posted at Loaded priority, and the page flag and attachment are
            // re-checked because either may have changed before the post runs.
            if (measurementNavigationModel is { IsSetupPage: true } && this.IsAttachedToVisualTree())
                OpenSetupSection("TrackMeasurementsDisclosure");
        }, DispatcherPriority.Loaded);

    private void OnSetupSectionRequested(object? sender, RoutedEventArgs e)
    {
        // Senders without a string Tag, or with a tag not in SetupSections, are ignored.
        if (sender is not Button { Tag: string requested } ||
            !SetupSections.Contains(requested, StringComparer.Ordinal))
        {
            return;
        }

        OpenSetupSection(requested);
    }

    private void OpenSetupSection(string requested)
    {
        StackPanel? setupPage = this.FindControl<StackPanel>("SetupPage");
        if (setupPage is null)
            return;

        Expander? selected = null;
        foreach (Expander expander in setupPage.GetVisualDescendants().OfType<Expander>())
        {
            string? name = expander.Name;
            // Expanders not listed in SetupSections keep their current state.
            if (name is null || !SetupSections.Contains(name, StringComparer.Ordinal))
                continue;

            bool match = string.Equals(name, requested, StringComparison.Ordinal);
            // Every other listed section collapses, so at most one stays open; an unknown name
            // collapses them all.
            expander.IsExpanded = match;
            if (match)
                selected = expander;
        }

        if (selected is not null)
            selected.BringIntoView();
    }
    // SetupSections (the section names, matched ordinally against the expander names in
    // markup) stands in LoginView.SectionNames.axaml.cs.
}
