namespace NorraTia.App.ViewModels;

/// <summary>The action a block menu item stands for.</summary>
public enum BlockAction
{
    AssignTrain,
    RemoveTrain,
    TurnTrain,
    RunTo,
    TrainSymbol,
    WhyNotMoving,
    SetOccupied,
    SetClear,
    LockEnd,
    ReleaseEnd,
    MarkDarkBlockClear,
    BlockProperties,
}
