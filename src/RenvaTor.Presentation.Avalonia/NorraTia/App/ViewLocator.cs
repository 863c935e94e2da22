using Avalonia.Controls;
using Avalonia.Controls.Templates;
using NorraTia.App.ViewModels;
using System;
using System.Diagnostics.CodeAnalysis;

namespace NorraTia.App;

#pragma warning disable SPK001
[RequiresUnreferencedCode("Default ViewLocator uses reflection which may be trimmed away.", Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
#pragma warning restore SPK001
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        // The account page's view model has no UserAccountView: its view is LoginView.
        if (param is UserAccountViewModel)
            return new Views.LoginView();

        // Every "ViewModel" in the full name is replaced, namespace included, e.g.
        // NorraTia.App.ViewModels.MainViewModel becomes NorraTia.App.Views.MainView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
#pragma warning disable SPK001
        // A name without an assembly is looked up only in the calling assembly and the core
        // library.
        var type = Type.GetType(name);
#pragma warning restore SPK001

        if (type != null)
        {
            // The view must have a public parameterless constructor.
            return (Control)Activator.CreateInstance(type)!;
        }

        // A missing view shows placeholder text instead of throwing.
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
