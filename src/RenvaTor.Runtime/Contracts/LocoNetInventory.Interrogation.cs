using System.Linq;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
///     One board a LocoNet bus interrogation found, already worded for the reader.
/// </summary>
public sealed record LocoNetInventoryDevice(
    int DeviceCode,
    /// <summary>What the board is, worded for a person.</summary>
    string Model,

    /// <summary>Whether the model was worked out from the device code (True) or assumed (False).</summary>
    bool ModelConfirmed,
    /// <summary>The firmware as the board reports it.</summary>
    string Firmware,
    /// <summary>The board's serial number.</summary>
    int Serial,
    /// <summary>The board's slave module.</summary>
    string Slave,
    /// <summary>The board described as text.</summary>
    string Text);

/// <summary>What a bus interrogation found, and whether it could make the attempt at all.</summary>
public sealed record LocoNetInventoryResult(
    /// <summary>
    ///     Whether the interrogation ran to its end. False with a message means it could not make the attempt.
    /// </summary>
    bool Success,
    /// <summary>Whether the driver is running.</summary>
    bool Running,
    LocoNetInventory Inventory,
    string? ErrorMessage);
