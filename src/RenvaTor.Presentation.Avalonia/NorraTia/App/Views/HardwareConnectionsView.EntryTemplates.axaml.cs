/*
 * Builds the controls for two entry layouts used inside HardwareConnectionsView, and routes the
 * view's own setup through one of two paths. Build_1 and Build_2 each start from CreateContext,
 * which wraps the caller's service provider and, when that provider offers a root object, records
 * the owning view so bindings and resource lookups can resolve against it. Each builder creates
 * its controls inside BeginInit/EndInit pairs. It pushes every control onto the context's parent
 * stack while that control's markup extensions run, and pops it afterwards. isn either hands the
 * view to the isl delegate or falls back to ism.
 */
#pragma warning disable 1591

namespace NorraTia.App.Views
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.IO;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::System.Threading;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Presenters;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Data;
    using global::Avalonia.Data.Core;
    using global::Avalonia.Data.Core.Plugins;
    using global::Avalonia.Input;
    using global::Avalonia.Interactivity;
    using global::Avalonia.Media;
    using global::Avalonia.Media.Imaging;
    using global::Avalonia.Media.Transformation;
    using global::Avalonia.Metadata;
    using global::Avalonia.Styling;
    using global::Avalonia.Controls.Metadata;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia.Markup.Xaml.XamlIl.CompilerExtensions.Runtime;
    using global::Avalonia.Markup.Xaml.XamlIl.Runtime;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using CompiledAvaloniaXaml;
    
    public sealed partial class HardwareConnectionsView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Holds only static builders and no fields, so nothing is shared between calls and each
        /// build gets its own context.
        /// </summary>
        private class XamlClosure_14
        {
            /// <summary>
            /// Returns a StackPanel with a semibold title line above a smaller, dimmed detail line.
            /// The detail line hides itself whenever its bound text is null or empty.
            /// </summary>
            public static object Build_1(global::System.IServiceProvider Provider)
            {
                // A fresh context per call keeps the parent stack of one built entry separate from
                // any other entry built at the same time.
                CompiledAvaloniaXaml.XamlIlContext.Context<HardwareConnectionsView> ctx = CreateContext(Provider);
                ctx.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                // The panel's initialization stays open until the EndInit just before the return,
                // so it completes only after both children have been added and bound.
                object NameScopeRoot_ = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)NameScopeRoot_).BeginInit();
                global::Avalonia.Controls.StackPanel NameScopeRoot = (global::Avalonia.Controls.StackPanel)NameScopeRoot_;
                // The pushed parents form the chain that the markup extensions see during
                // ProvideValue. Every PushParent here is matched by a PopParent before that
                // control's EndInit.
                ctx.PushParent(NameScopeRoot);
                NameScopeRoot.Spacing = 2;
                global::Avalonia.Controls.Controls _3 = NameScopeRoot.Children;
                global::Avalonia.Controls.TextBlock _4 = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)_4).BeginInit();
                // The child is attached to the panel before its properties are bound, so it
                // already sits in the tree while its bindings are created.
                _3.Add(_4);
                global::Avalonia.Controls.TextBlock _5 = _4;
                ctx.PushParent(_5);
                // The title text uses an accessor that listens for property-change notifications,
                // so the line updates when the source object raises PropertyChanged.
                _5.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                ((global::Avalonia.AvaloniaObject)_5).Bind(global::Avalonia.Controls.TextBlock.TextProperty, ((global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.absk(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build())).ProvideValue(ctx));
                // Pops the title block so that the next child's extensions see the panel as their
                // nearest parent.
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)_5).EndInit();
                global::Avalonia.Controls.Controls _6 = NameScopeRoot.Children;
                global::Avalonia.Controls.TextBlock _7 = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)_7).BeginInit();
                _6.Add(_7);
                global::Avalonia.Controls.TextBlock _8 = _7;
                ctx.PushParent(_8);
                ((global::Avalonia.AvaloniaObject)_8).Bind(global::Avalonia.Controls.TextBlock.TextProperty, ((global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.absm(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build())).ProvideValue(ctx));
                // Along with this size, the foreground is looked up dynamically by the key
                // RspCreamDim, so replacing that resource restyles the line while it is shown.
                _8.FontSize = 11;
                ((global::Avalonia.AvaloniaObject)_8).Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, ((global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension)new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RspCreamDim")).ProvideValue(ctx));
                ((global::Avalonia.AvaloniaObject)_8).Bind(global::Avalonia.Visual.IsVisibleProperty, ((global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.absm(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build())
                {
                    // Reuses the detail text path to drive visibility. For example, null or ""
                    // gives false and the line is hidden, while any non-empty string such as
                    // "COM3" gives true.
                    Converter = global::Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty,
                }).ProvideValue(ctx));
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)_8).EndInit();
                // Pops the panel itself, balancing the push made right after it was created,
                // before the panel's EndInit runs.
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)NameScopeRoot_).EndInit();
                return NameScopeRoot;
            }
            /// <summary>
            /// The context carries the parent provider, one extra service object and the view's
            /// resource address. RootObject is set only when the provider is non-null and returns
            /// an IRootObjectProvider, and that root must be a HardwareConnectionsView for the cast
            /// to succeed.
            /// </summary>
            public static CompiledAvaloniaXaml.XamlIlContext.Context<HardwareConnectionsView> CreateContext(global::System.IServiceProvider parentServiceProvider)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<HardwareConnectionsView> ctx = new CompiledAvaloniaXaml.XamlIlContext.Context<HardwareConnectionsView>(parentServiceProvider, new[]{(object)btx.bur.Singleton}, "avares://RenvaTor.Presentation.Avalonia/Views/HardwareConnectionsView.axaml");
                if (parentServiceProvider != null)
                {
                    object local_prop;
                    local_prop = parentServiceProvider.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider));
                    if (local_prop != null)
                    {
                        local_prop = ((global::Avalonia.Markup.Xaml.IRootObjectProvider)local_prop).RootObject;
                        ctx.RootObject = (HardwareConnectionsView)local_prop;
                    }
                }
                return ctx;
            }
            /// <summary>
            /// Builds a lone TextBlock bound to a single source property. It sets no font, colour
            /// or visibility, so its appearance depends on inherited values and styles.
            /// </summary>
            public static object Build_2(global::System.IServiceProvider Provider)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<HardwareConnectionsView> ctx = CreateContext(Provider);
                ctx.IntermediateRoot = new global::Avalonia.Controls.TextBlock();
                object NameScopeRoot_ = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)NameScopeRoot_).BeginInit();
                global::Avalonia.Controls.TextBlock NameScopeRoot = (global::Avalonia.Controls.TextBlock)NameScopeRoot_;
                ctx.PushParent(NameScopeRoot);
                ((global::Avalonia.AvaloniaObject)NameScopeRoot).Bind(global::Avalonia.Controls.TextBlock.TextProperty, ((global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.abtr(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build())).ProvideValue(ctx));
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)NameScopeRoot_).EndInit();
                return NameScopeRoot;
            }
        }
        /// <summary>
        /// When the isl delegate is set, it receives the view and the method returns without
        /// calling ism. Otherwise ism runs with a root service provider created from a null parent.
        /// </summary>
        private static void isn(HardwareConnectionsView obj) {
            if (isl != null) {
                isl(obj);
                return;
            }
            ism(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), obj);
        }
    }
}
#pragma warning restore 1591
