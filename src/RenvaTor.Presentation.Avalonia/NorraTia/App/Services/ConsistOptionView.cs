namespace NorraTia.App.Services;

/// <summary>
/// A train the throttle board offers for assignment. VirtualAddress is -1 when the train answers
/// to no virtual address, and then no cab can be bound to it.
/// </summary>
public sealed record ConsistOptionView(string ConsistId, string TrainName, int VirtualAddress = -1);
