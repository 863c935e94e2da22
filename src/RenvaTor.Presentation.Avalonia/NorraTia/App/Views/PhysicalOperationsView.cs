#pragma warning disable CS1591
#pragma warning disable CS0169
#pragma warning disable CA1416 // Validate platform compatibility
#pragma warning disable CA1422 // Validate platform compatibility

using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace NorraTia.App.Views
{
    public partial class PhysicalOperationsView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Wires the shortcut buttons that jump to related panels. Every button looked up here has
        /// to exist under that exact name in this view's markup. FindControl returns null for a
        /// missing name, and attaching Click to null throws inside the constructor, so the view
        /// could not be created.
        /// </summary>
        public PhysicalOperationsView()
        {
            // Must run before any FindControl call below. Loading the markup is what creates the
            // named controls and fills the generated fields, which are null until then. The Click
            // handlers are attached once per construction, so each new instance gets its own set.
            InitializeComponent(true);
            // The dispatch board's expander belongs to the PhysicalDispatchView that stands beside
            // this control in the startup view, so the lookup goes through the nearest ancestor
            // holding one instead of Reveal. If no such view is near, the button has no target.
            this.FindControl<global::Avalonia.Controls.Button>("ShowPhysicalYardmasterDiagram").Click += (_, _) => this.RevealAncestor<PhysicalDispatchView>("PhysicalDispatchDetails");
            // This only scrolls the engineer choice into view. No expander is opened, so the combo
            // box has to be visible already for the user to see it.
            this.FindControl<global::Avalonia.Controls.Button>("ShowPhysicalYardmasterEngineer").Click += (_, _) => this.FindControl<global::Avalonia.Controls.ComboBox>("PhysicalEngineerChoice").BringIntoView();
            // The switching shortcut opens two nested panels in sequence instead of jumping to a
            // single control.
            this.FindControl<global::Avalonia.Controls.Button>("ShowPhysicalYardmasterSwitching").Click += (_, _) =>
            {
                // The outer conductor panel is expanded before the freight-work section inside it.
                // That way the inner section sits in an open container when it is scrolled to, and
                // it can be reached by the visual-tree search if it is not in this view's name
                // scope.
                Reveal("PhysicalConductorDetails");
                Reveal("PhysicalConductorFreightWork");
            };
            // This is an async lambda used as an event handler, so an exception thrown after the
            // await goes to the UI dispatcher instead of back to the button. The panel is revealed
            // before the await, so it opens even when the view model step does nothing or fails.
            this.FindControl<global::Avalonia.Controls.Button>("ShowPhysicalYardmasterInspection").Click += async (_, _) =>
            {
                // The yardmaster's car-inspection details are opened before the view model is
                // asked to read the inspections.
                Reveal("PhysicalYardmasterInspectionDetails");
                // Any other DataContext, including null, skips the inspection call. Only the
                // disclosure is revealed in that case.
                if (DataContext is ViewModels.UserAccountViewModel viewModel)
                    await viewModel.ShowPhysicalYardmasterInspectionAsync();
            };
        }

        /// <summary>
        /// Expands the named expander and scrolls it into view. The name scope is checked first,
        /// and the visual tree is searched only if that fails, because an expander declared in a
        /// template or a nested control is not registered in this view's name scope. If neither
        /// lookup finds it, nothing happens and no exception is raised, so a mistyped name fails
        /// silently.
        /// </summary>
        private void Reveal(string name)
        {
            // The name-scope lookup is tried first because it is a direct lookup, while the
            // fallback walks every visual descendant.
            var named = this.FindControl<global::Avalonia.Controls.Expander>(name);
            // Return once the name-scope match is handled, so the same expander is not toggled and
            // scrolled a second time through the visual-tree search.
            if (named is not null)
            {
                // IsExpanded is set before BringIntoView so the scroll targets the opened layout
                // rather than the collapsed header alone.
                named.IsExpanded = true;
                named.BringIntoView();
                return;
            }
            // This only sees controls already in the visual tree, so content that has not been
            // realized yet cannot be found here. If several expanders share the name, the first
            // one in traversal order is used.
            var match = this.GetVisualDescendants().OfType<global::Avalonia.Controls.Expander>()
                .FirstOrDefault(row => row.Name == name);
            if (match is not null)
            {
                // Same order as the name-scope branch: expand first, then scroll, so the layout
                // being scrolled to includes the opened content.
                match.IsExpanded = true;
                match.BringIntoView();
            }
        }
    }
}
