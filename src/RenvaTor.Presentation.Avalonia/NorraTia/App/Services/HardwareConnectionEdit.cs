namespace NorraTia.App.Services;

/// <summary>
/// The user-editable fields of a <see cref="HardwareConnection"/>. An editor can construct
/// one of these from its row buffers without ever holding the (non-nullable) Id / SortOrder
/// of a brand-new row. Strict bools so the editor's combobox/checkbox bindings cannot land
/// "true"-ish strings into the record.
/// </summary>
public sealed record HardwareConnectionEdit(
    string DriverType,
    string ConnectionString,
    string DisplayName,
    bool CanTrackPower,
    bool CanLocoControl,
    bool CanTurnoutControl,
    bool CanDetection,
    bool CanSignalControl,
    bool CanRailCom,
    bool CanProgramming,
    bool IsPrimary,
    bool IsEnabled,
    bool AutoConnect,
    int SortOrder,
    // Optional. Null = "driver-default", non-null = a JSON driver configuration blob.
    string? DriverConfig = null,
    // Optional. Which hardware-bus slot this connection occupies; null = no slot.
    int? SlotNumber = null);
