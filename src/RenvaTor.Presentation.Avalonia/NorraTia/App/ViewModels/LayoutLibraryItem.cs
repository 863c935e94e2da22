using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class LayoutLibraryItem : ObservableObject
{
    public LayoutLibraryItem(LayoutListItem item)
    {
        Item = item;
    }

    public LayoutListItem Item { get; }

    public Guid Id => Item.Id;

    public string Name => Item.Name;

    /// <summary>
    /// Null, empty or whitespace-only scales all show "Layout".
    /// </summary>
    public string Detail => string.IsNullOrWhiteSpace(Item.Scale) ? "Layout" : Item.Scale;

    /// <summary>
    /// The generated IsActive property raises change notifications for the UI.
    /// </summary>
    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActivateToolTip))]
    private string _switchDisabledReason = string.Empty;

    /// <summary>
    /// The card's tooltip: why choosing this layout is disabled, or none while it is allowed.
    /// </summary>
    public string? ActivateToolTip =>
        string.IsNullOrEmpty(SwitchDisabledReason) ? null : SwitchDisabledReason;
}
