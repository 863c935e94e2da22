/*
 * Immutable record struct pairing a consist, speed step and direction with a floor speed and
 * count; equality compares all five fields.
 */
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core;

internal readonly record struct SpeedCalibrationPoint(string ConsistHash, int SpeedStep, bool Forward, double SafetyFloorMmPerSec, long MeasurementCount);
