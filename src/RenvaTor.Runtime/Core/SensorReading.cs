namespace RenvaTor.Runtime.Core;

/// <summary>
/// One sensor value: whether it is known, whether it is active, and the epoch of the input tenure it
/// was read under (null when the input has no owner).
/// </summary>
internal sealed record SensorReading(bool Known, bool Active, Guid? InputEpoch = null);
