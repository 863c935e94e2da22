/*
 * Hosts a directory-path coordinator for the physical operations view and defines value converters
 * for its bindings. The constructor publishes the coordinator's snapshot to WindowsRunOwnerToken,
 * then routes both the static refresh event and the coordinator's Changed event into
 * SyncDirectoryInputs. Detaching from the visual tree reverses this setup.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using NorraTia.Core;
using NorraTia.Services;

namespace NorraTia.App.Views;

public partial class PhysicalOperationsView : UserControl
{
    /// <summary>
    /// Nullable because detaching disposes it and sets it to null, and the ?. there tolerates a
    /// second detach.
    /// </summary>
    private DirectoryPathCoordinator? _directoryPaths;

    public PhysicalOperationsView()
    {
        AvaloniaXamlLoader.Load(this);
        _directoryPaths = new DirectoryPathCoordinator();
        WindowsRunOwnerToken.SetAdminRuntimePaths(_directoryPaths.Snapshot());
        // The refresh event carries inbox and archive strings, which the two-string overload wraps
        // into RailPathOptions.
        WindowsRunOwnerToken.RefreshDirectoryPaths += SyncDirectoryInputs;
        _directoryPaths.Changed += OnDirectoryPathsChanged;
    }

    /// <summary>
    /// The empty Binding shows the row's own data item as text, inside a bordered row with an
    /// 8-unit bottom margin.
    /// </summary>
    private static FuncDataTemplate<object?> CreateRowTemplate() =>
        new((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding());
            text.Classes.Add("body");

            var row = new Border
            {
                Margin = new Thickness(0d, 0d, 0d, 8d),
                Child = text
            };
            row.Classes.Add("row");
            return row;
        });

    /// <summary>
    /// Post queues the sync onto the UI thread instead of running it on whichever thread raised
    /// Changed.
    /// </summary>
    private void OnDirectoryPathsChanged(object? sender, RailPathOptions options) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => SyncDirectoryInputs(options));

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _directoryPaths?.Dispose();
        _directoryPaths = null;
        // The static event would otherwise keep this view reachable and keep calling into it after
        // detach.
        WindowsRunOwnerToken.RefreshDirectoryPaths -= SyncDirectoryInputs;
        WindowsRunOwnerToken.ClearRuntimePath(WindowsRunOwnerToken.RoleAdminOutput);
        base.OnDetachedFromVisualTree(e);
    }

    private void SyncDirectoryInputs(string inbox, string archive)
        => SyncDirectoryInputs(RailPathOptions.Create(inbox, archive));

    private void SyncDirectoryInputs(RailPathOptions options) { }
}

public sealed class SelectedEquals : IValueConverter
{
    public static SelectedEquals Tile { get; } = new();

    /// <summary>
    /// Both values are compared as strings, ignoring case, so "Inbox" and "inbox" give "/accent".
    /// FindBrush returns null when there is no application or the key is missing.
    /// </summary>
    public object? Convert(object? v, Type t, object? p, CultureInfo c) =>
        string.Equals(v?.ToString(), p?.ToString(), StringComparison.OrdinalIgnoreCase)
            ? FindBrush("/accent")
            : FindBrush("/panel");

    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => null;

    private static object? FindBrush(string key) =>
        Application.Current is { } app && app.TryFindResource(key, out var brush) ? brush : null;
}

public sealed class StepPercent : IValueConverter
{
    public static StepPercent Instance { get; } = new();

    /// <summary>
    /// For example, 30 becomes 30/25 = 1.2, floors to 1, and gives "Step 2/5". Values of 100 or
    /// more give "Step 5/5", negatives give "Step 1/5", and non-doubles give "Step 0/5".
    /// </summary>
    public object? Convert(object? v, Type t, object? p, CultureInfo c) =>
        v is double d
            ? $"Step {Math.Floor(Math.Clamp(d / 25d, 0d, 4d)) + 1d:0}/5"
            : "Step 0/5";

    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => null;
}

public sealed class ListContainsValue : IValueConverter
{
    public static ListContainsValue Instance { get; } = new();

    /// <summary>
    /// Uses Enumerable.Contains with default equality. A null or non-enumerable value gives false.
    /// </summary>
    public object? Convert(object? v, Type t, object? p, CultureInfo c) =>
        v is System.Collections.IEnumerable e && e.Cast<object?>().Contains(p);

    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => null;
}
