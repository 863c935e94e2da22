using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

/// <summary>
/// Avalonia <c>RolePanelView</c> code-behind. Connects Avalonia's
/// <c>OnLoaded</c> / <c>OnUnloaded</c> hooks to the ViewModel's
/// <c>LoadedAsync</c>. It also handles the "focus the default primary decision
/// button on request" UX contract.
/// </summary>
public partial class RolePanelView : UserControl
{
    private RolePanelViewModel _subscribed;

    public RolePanelView()
    {
        InitializeComponent();
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (DataContext is RolePanelViewModel vm)
        {
            // Defensive: OnLoaded can fire more than once if the control is
            // removed-then-re-added to the visual tree.
            // Re-subscribing each time would double-fire on the second pass.
            if (!ReferenceEquals(_subscribed, vm))
            {
                // When the DataContext changed between loads, the old view model must be detached
                // first or it would keep driving focus in this view.
                if (_subscribed is not null)
                    _subscribed.FocusPrimaryDecisionRequested -= OnFocusPrimaryDecisionRequested;
                vm.FocusPrimaryDecisionRequested += OnFocusPrimaryDecisionRequested;
                _subscribed = vm;
            }
            // LoadedAsync runs on every load pass, including a re-add to the tree; only the
            // subscription is guarded against repeats.
            await vm.LoadedAsync();
        }
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        // Dropping the handler here keeps a longer-lived view model from holding this view alive
        // and lets the next OnLoaded subscribe again.
        if (_subscribed is not null)
        {
            _subscribed.FocusPrimaryDecisionRequested -= OnFocusPrimaryDecisionRequested;
            _subscribed = null;
        }
        base.OnUnloaded(e);
    }

    /// <summary>
    /// Gives keyboard focus to the visible, enabled button that has the
    /// <c>decision</c> class and is marked <c>IsDefault</c>. If no such button
    /// exists, the first visible, enabled decision button gets focus instead.
    /// </summary>
    private void OnFocusPrimaryDecisionRequested(object sender, System.EventArgs e)
    {
        // Only decision-class buttons are considered; the default one wins,
        // otherwise the first of them.
        var decisionButtons = this.GetVisualDescendants().OfType<Button>()
            .Where(b => b.Classes.Contains("decision") && b.IsVisible && b.IsEffectivelyEnabled)
            .ToList();
        // Buttons are in visual-tree order, so the fallback is the first decision button in that
        // order.
        Button primary = decisionButtons.FirstOrDefault(b => b.IsDefault)
                         ?? decisionButtons.FirstOrDefault();
        // When no decision button is visible and enabled, the request is ignored.
        primary?.Focus(Avalonia.Input.NavigationMethod.Unspecified);
    }
}
