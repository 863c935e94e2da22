/*
 * Holds the currently selected layout and lets callers on any thread read, set, compare-and-swap
 * or clear it atomically. Every successful change, and any explicit publish, raises Changed
 * through the dispatcher given to the constructor. Callers that need to swap conditionally should
 * pass the instance they last read from Current into TryReplace.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace NorraTia.App.Services;

public sealed record LayoutSelection(Guid LayoutId, string LayoutName, IReadOnlyList<string>? SupportedRoles = null)
{
    /// <summary>
    /// A null role list passed to the constructor becomes an empty array, so readers need no null
    /// check.
    /// </summary>
    public IReadOnlyList<string> SupportedRoles { get; init; } = SupportedRoles ?? Array.Empty<string>();
}

public sealed class CurrentLayoutContext : ICurrentLayoutContext, IAtomicCurrentLayoutContext
{
    private readonly Action<Action> _dispatch;
    private LayoutSelection? _current;

    public CurrentLayoutContext(Action<Action>? dispatch = null)
    {
        // With no dispatcher supplied, Changed handlers run synchronously on whichever thread made
        // the change.
        _dispatch = dispatch ?? (action => action());
    }

    public event EventHandler? Changed;

    public LayoutSelection? Current => Volatile.Read(ref _current);
    public bool HasSelection => Current is not null;

    public void Select(Guid layoutId, string layoutName, IReadOnlyList<string>? supportedRoles = null)
    {
        Interlocked.Exchange(ref _current, new LayoutSelection(layoutId, layoutName, supportedRoles));
        RaiseChanged();
    }

    public bool TryReplace(LayoutSelection? expected, LayoutSelection? replacement)
        => TryReplace(expected, replacement, publishNotification: true);

    public bool TryReplace(LayoutSelection? expected, LayoutSelection? replacement, bool publishNotification)
    {
        // CompareExchange compares by reference rather than record equality, so an equal but
        // separate LayoutSelection fails, returns false and raises nothing.
        if (!ReferenceEquals(Interlocked.CompareExchange(ref _current, replacement, expected), expected))
            return false;

        if (publishNotification)
            RaiseChanged();
        return true;
    }

    public void PublishChanged()
        => RaiseChanged();

    public void Clear()
    {
        // Clearing an already empty context returns early, so no Changed event fires.
        if (Interlocked.Exchange(ref _current, null) is null)
            return;

        RaiseChanged();
    }

    private void RaiseChanged() => _dispatch(() => Changed?.Invoke(this, EventArgs.Empty));
}
