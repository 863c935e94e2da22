namespace NorraTia.App.Services;

/// <summary>The layout the desktop currently has open, and the event raised when that changes.</summary>
public interface ICurrentLayoutContext
{
    event EventHandler? Changed;

    LayoutSelection? Current { get; }

    bool HasSelection { get; }

    void Select(Guid layoutId, string layoutName, IReadOnlyList<string>? supportedRoles = null);

    void Clear();
}

/// <summary>A layout context whose selection can be swapped by compare-and-exchange.</summary>
public interface IAtomicCurrentLayoutContext
{
    bool TryReplace(LayoutSelection? expected, LayoutSelection? replacement);

    bool TryReplace(LayoutSelection? expected, LayoutSelection? replacement, bool publishNotification);

    void PublishChanged();
}
