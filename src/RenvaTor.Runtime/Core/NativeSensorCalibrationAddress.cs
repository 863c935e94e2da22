/*
 * Converts between the sensor address types and a flat record that can be serialized to JSON,
 * holding either a numeric or a symbolic address for a connection. Protocol decides the form: null
 * means numeric, and any other value means symbolic. Validate checks that exactly the matching
 * fields are set, and both conversions call it before they convert.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Deserialization rejects unknown properties, and the JSON must contain ConnectionId.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSensorCalibrationAddress(
    [property: JsonRequired] Guid ConnectionId,
    int? NumericAddress = null,
    string? Protocol = null,
    string? NodeId = null,
    string? SymbolicAddress = null)
{
    internal static NativeSensorCalibrationAddress FromAddress(SensorAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        address.Validate();
        return address switch
        {
            NumericSensorAddress numeric => new(numeric.ConnectionId, numeric.Address),
            SymbolicSensorAddress symbolic => new(
                symbolic.ConnectionId,
                Protocol: symbolic.Input.Protocol,
                NodeId: symbolic.Input.NodeId,
                SymbolicAddress: symbolic.Address),
            _ => throw Invalid(),
        };
    }

    internal SensorAddress ToAddress()
    {
        // Validation runs first, so the null-forgiving access to NumericAddress below cannot fail.
        Validate();
        return Protocol is null
            ? new NumericSensorAddress(ConnectionId, NumericAddress!.Value)
            : new SymbolicSensorAddress(ConnectionId, Protocol, NodeId, SymbolicAddress);
    }

    /// <summary>
    /// Compares the input a sensor reads from, not the exact address. Numeric entries on the same
    /// connection always match. Symbolic entries must also have equal Protocol and NodeId, and
    /// SymbolicAddress is not compared.
    /// </summary>
    internal bool SameInput(NativeSensorCalibrationAddress other)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (ConnectionId != other.ConnectionId)
        {
            return false;
        }

        return Protocol is null
            ? other.Protocol is null
            : Protocol == other.Protocol && NodeId == other.NodeId;
    }

    internal void Validate()
    {
        if (Protocol is null)
        {
            // For example, NumericAddress -1 is rejected here, and so is a numeric entry that also
            // carries a NodeId.
            if (NumericAddress is null or < 0 || NodeId is not null || SymbolicAddress is not null)
            {
                throw Invalid();
            }
            new NumericSensorAddress(ConnectionId, NumericAddress.Value).Validate();
            return;
        }

        if (NumericAddress is not null || NodeId is null || SymbolicAddress is null)
        {
            throw Invalid();
        }
        new SymbolicSensorAddress(ConnectionId, Protocol, NodeId, SymbolicAddress).Validate();
    }

    private static InvalidDataException Invalid()
        => new("sensor_calibration_address_invalid");
}
