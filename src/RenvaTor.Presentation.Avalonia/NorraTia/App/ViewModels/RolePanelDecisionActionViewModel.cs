using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>Одна командная кнопка role-network подтверждения на ролевом таблет-пульте. Кнопка получает уже готовый async-relay-command, поэтому состав ролей и команды остаются в composition root.</summary>
public sealed class RolePanelDecisionActionViewModel
{
    public RolePanelDecisionActionViewModel(PanelDecisionAction action, IAsyncRelayCommand command)
    {
        Action = action;
        Command = command;
    }

    public PanelDecisionAction Action { get; }
    /// <summary>
    /// The class raises no change notifications, so these pass-throughs show whatever Action holds
    /// when the view reads them.
    /// </summary>
    public string Label => Action.Label;
    public PanelDecisionKind Kind => Action.Kind;
    public bool IsPrimary => Action.IsPrimary;
    public bool IsCancelAction => Action.Kind == PanelDecisionKind.Cancel;
    public IAsyncRelayCommand Command { get; }
}
