namespace NorraTia.App.Services;

/// <summary>
/// A persisted multi-connection hardware row. One connection describes ONE DCC command
/// station - its controlling driver type, its connection string, and a whitelist of which
/// capabilities it actually exposes. Layouts can carry multiple connections ordered by
/// <see cref="SortOrder"/>; <see cref="IsPrimary"/> marks the primary one. Capability flags
/// are exposed as strict bools.
/// </summary>
public sealed record HardwareConnection(
    Guid Id,
    Guid LayoutId,
    string DriverType,            // driver type name
    string ConnectionString,      // "host:port", "COM3 at 115200 baud", etc.
    string DisplayName,           // free-text label; shown in the connection dropdown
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
    bool IsClaimed,
    string? ClaimedByMachine,
    int? SlotNumber = null,
    string? DriverConfig = null) {
  /// <summary>
  /// True when this slot carries no driver — a blank, unconfigured row.
  /// </summary>
  public bool IsEmptySlot => string.IsNullOrWhiteSpace(DriverType);
}
