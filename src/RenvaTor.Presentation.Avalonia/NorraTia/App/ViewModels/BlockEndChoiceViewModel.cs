/*
 * Wraps one block-end option for binding and exposes its fields along with display text that
 * places the arrow before or after the label. Its command passes this wrapper to the callback
 * supplied by the owner. That command is enabled only while the option is selectable and CanChoose
 * is true, and changing CanChoose makes the command re-query that state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Placement;

namespace NorraTia.App.ViewModels;

public sealed partial class BlockEndChoiceViewModel : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    private bool canChoose = true;

    public BlockEndChoiceViewModel(
        BlockEndOption option,
        Action<BlockEndChoiceViewModel> choose)
    {
        Option = option ?? throw new ArgumentNullException(nameof(option));
        ArgumentNullException.ThrowIfNull(choose);
        ChooseCommand = new RelayCommand(
            () => choose(this),
            () => Option.IsSelectable && CanChoose);
    }

    public BlockEndOption Option { get; }
    public Guid EdgeId => Option.EdgeId;
    public bool FacingTowardBlockEnd => Option.FacingTowardBlockEnd;
    public bool IsSelectable => Option.IsSelectable;
    /// <summary>
    /// With no arrow only the label shows. An Order above 1 puts the arrow after the label, so
    /// Order 2 gives "Label  Arrow". Any other Order, including NaN, puts the arrow first.
    /// </summary>
    public string Content => Option.Arrow.Length == 0
        ? Option.Label
        : !(Option.Order > 1d)
            ? Option.Arrow + "  " + Option.Label
            : Option.Label + "  " + Option.Arrow;
    public string? Refusal => Option.Refusal;
    public bool HasRefusal => Option.Refusal is not null;
    public IRelayCommand ChooseCommand { get; }

    public bool CanChoose
    {
        get => canChoose;
        set
        {
            // SetProperty returns false for an unchanged value, so the command is re-queried only
            // on a real change.
            if (SetProperty(ref canChoose, value))
                ChooseCommand.NotifyCanExecuteChanged();
        }
    }
}
