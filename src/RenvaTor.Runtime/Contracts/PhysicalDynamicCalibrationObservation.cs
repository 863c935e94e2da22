using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Local dynamic-calibration observation exposed after controller and command-valve acknowledgement.</summary>
public sealed record PhysicalDynamicCalibrationObservation(long MeasurementCount, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Source, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? LastSpeedMmPerSec, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reason);
