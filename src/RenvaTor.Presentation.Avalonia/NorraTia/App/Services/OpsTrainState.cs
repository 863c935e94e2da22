namespace NorraTia.App.Services;

/// What is known about one train: its speed, direction and block.
public sealed record OpsTrainState(
    Guid TrainId,
    string Name,
    int Speed,
    string Direction,
    Guid? BlockId);
