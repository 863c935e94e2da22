/*
 * Defines the phone command URL paths, request limits and snake_case JSON bodies, and classifies
 * incoming paths against those path constants.
 */
namespace RenvaTor.Runtime.Contracts;

using System;
using System.Text.Json.Serialization;

public static class NativePhoneCommandProtocol
{
    public const string ThrottlePathPrefix = "/api/v1/throttle/";
    public const string FunctionPathPrefix = "/api/v1/function/";
    public const string EmergencyStopPath = "/api/v1/operate/trains/emergency-stop";
    /// <summary>
    /// This path also begins with ThrottlePathPrefix, so IsCommand accepts it through either test;
    /// only IsPureStop separates it from throttle commands.
    /// </summary>
    public const string EmergencyStopAllPath = "/api/v1/throttle/estop-all";
    public const int MaximumRequestBytes = 4096;
    public const int MaximumFunction = 28;
    public const int MaximumSpeedStep = 128;
    public const int DecoderEmergencyStopStep = 1;

    /// <summary>
    /// Exact ordinal equality, so a trailing slash or query string makes the path not a pure stop;
    /// null yields false here, but IsCommand's prefix checks need a non-null path.
    /// </summary>
    public static bool IsPureStop(string path) =>
        path == EmergencyStopAllPath || path == EmergencyStopPath;

    /// <summary>
    /// A phone command path: a throttle or function command under its prefix, or a pure stop.
    /// </summary>
    public static bool IsCommand(string path) =>
        IsPureStop(path)
        || path.StartsWith(ThrottlePathPrefix, StringComparison.Ordinal)
        || path.StartsWith(FunctionPathPrefix, StringComparison.Ordinal);
}

/// <summary>
/// Every field is nullable with a null default, so a JSON body that omits a key leaves that
/// property null.
/// </summary>
public sealed record NativePhoneThrottleCommandRequest(
    [property: JsonPropertyName("speed_step")] int? SpeedStep = null,
    [property: JsonPropertyName("forward")] bool? Forward = null,
    [property: JsonPropertyName("session_id")] Guid? SessionId = null,
    [property: JsonPropertyName("lease_generation")] long? LeaseGeneration = null);

public sealed record NativePhoneFunctionCommandRequest(
    [property: JsonPropertyName("function")] int? Function = null,
    [property: JsonPropertyName("on")] bool? On = null,
    [property: JsonPropertyName("session_id")] Guid? SessionId = null,
    [property: JsonPropertyName("lease_generation")] long? LeaseGeneration = null);

public sealed record NativePhoneEmergencyStopRequest(
    [property: JsonPropertyName("train_id")] Guid? TrainId = null);
