using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTia.Domain.RenvaTor.Hardware;

/// <summary>The transport a hardware connection's driver config names (its <c>kind</c>).</summary>
public enum DriverKind
{
    Serial,
    Tcp,
}

/// <summary>The values a driver config carries: the serial port and baud, and extra JSON facts.</summary>
public sealed class DriverConfigParams
{
    public string SerialPort { get; init; } = string.Empty;

    public int BaudRate { get; init; }

    /// <summary>A JSON object of extra facts, or empty for none.</summary>
    public string ExtrasJson { get; init; } = string.Empty;
}

/// <summary>
/// Writes a connection's driver config in the form the backend reads: <c>kind</c>, <c>port</c>,
/// <c>baud</c> (left out when zero) and <c>extras</c> (left out when empty).
/// </summary>
public static class DriverConfigSerializer
{
    public static string Serialize(DriverKind kind, DriverConfigParams parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        var config = new JsonObject { ["kind"] = kind.ToString(), ["port"] = parameters.SerialPort };
        if (parameters.BaudRate > 0)
            config["baud"] = parameters.BaudRate;
        if (!string.IsNullOrWhiteSpace(parameters.ExtrasJson) && JsonNode.Parse(parameters.ExtrasJson) is JsonObject extras)
            config["extras"] = extras;
        return config.ToJsonString();
    }
}
