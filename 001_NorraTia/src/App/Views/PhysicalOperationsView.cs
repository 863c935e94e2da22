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
        /// These fields are generated from the named elements in the markup and assigned during
        /// InitializeComponent. Renaming an element in the markup changes or removes its field, and
        /// any code-behind that uses the old name stops compiling.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalOperationsStatus;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalOperationsSessionSave;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalOperationsDetails;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalDispatcherStaffingDetails;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalDispatcherAssignment;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalDispatcherStatus;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ComboBox PhysicalDispatcherChoice;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalEngineerPreparation;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ComboBox PhysicalJobSchedule;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ComboBox PhysicalJobTrain;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBox PhysicalJobBriefing;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalHostlerDisclosure;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalHostlerAssignment;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalHostlerStatus;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalHostlerAnchorHelp;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ComboBox PhysicalHostlerTrain;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ComboBox PhysicalHostlerChoice;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalHostlerPlanEditor;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ComboBox PhysicalHostlerEdge;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ListBox PhysicalHostlerTerminalEdges;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ComboBox PhysicalHostlerServiceEdge;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.NumericUpDown PhysicalHostlerServiceFrom;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.NumericUpDown PhysicalHostlerServiceTo;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ComboBox PhysicalHostlerReadyEdge;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.NumericUpDown PhysicalHostlerReadyFrom;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.NumericUpDown PhysicalHostlerReadyTo;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.NumericUpDown PhysicalHostlerMaximumSpeed;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBox PhysicalHostlerBriefing;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalHostlerPlanSummary;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalHostlerPosition;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalHostlerObservations;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ComboBox PhysicalHostlerUnit;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ComboBox PhysicalHostlerServiceKind;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBox PhysicalHostlerEvidence;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ItemsControl PhysicalHostlerServiceLedger;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalHostlerHistory;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalHostlerMessage;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ComboBox PhysicalEngineerChoice;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalEngineerSummary;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBox PhysicalJobNote;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.StackPanel PhysicalCrewPaperwork;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalCrewPaperworkMessage;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalYardmasterDisclosure;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalYardmasterTrip;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalYardmasterAssignment;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalYardmasterStatus;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalYardmasterTargetEditor;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ListBox PhysicalYardmasterCars;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBox PhysicalYardmasterSearch;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ListBox PhysicalYardmasterStock;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalYardmasterDestinationEditor;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalYardmasterBuildSummary;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ListBox PhysicalYardmasterStops;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ItemsControl PhysicalYardmasterUnassigned;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ItemsControl PhysicalYardmasterInvalid;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.ItemsControl PhysicalYardmasterBlocks;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalYardmasterLimits;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.NumericUpDown PhysicalYardmasterMaximumCars;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.NumericUpDown PhysicalYardmasterMaximumLength;
        /// <summary>
        /// This limit is held in grams, so values entered here are weights in grams, not another
        /// unit.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.NumericUpDown PhysicalYardmasterMaximumWeightGrams;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBox PhysicalYardmasterAllowedCarTypes;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBox PhysicalYardmasterAllowedRoadNames;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.NumericUpDown PhysicalYardmasterLength;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBox PhysicalYardmasterNote;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalYardmasterInspectionDetails;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalYardmasterInspectionReference;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalYardmasterInspectionEvidence;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalYardmasterHistory;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalYardmasterMessage;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.Expander PhysicalConductorDetails;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalConductorSummary;
        /// <summary>
        /// General message line for the whole operations screen. It is separate from the per-role
        /// message blocks for the hostler and yardmaster sections.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
        internal global::Avalonia.Controls.TextBlock PhysicalOperationsMessage;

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
            // The diagram expander belongs to an enclosing PhysicalDispatchView, not to this
            // control, so the lookup goes through that ancestor instead of Reveal. If this view is
            // not hosted inside such a view, the button has no target.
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
                // The inspection disclosure likewise belongs to an enclosing
                // PhysicalInspectionView, so it is revealed through that ancestor before the view
                // model is asked to start the inspection.
                this.RevealAncestor<PhysicalInspectionView>("PhysicalInspectionDisclosure");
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
