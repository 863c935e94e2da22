namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>Why a schedule could not be started.</summary>
internal sealed record ScheduleStartRefusal(
    Guid ScheduleId,
    string ScheduleName,
    string Reason,
    string TrainDescriptionName)
{
    /// <summary>
    /// This is nullable and set only through init, so a refusal may carry no value.
    /// </summary>
    internal int? TcMessage { get; init; }
}
