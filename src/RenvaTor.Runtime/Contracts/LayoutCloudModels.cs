/*
 * Immutable records that carry a layout's hardware connection settings, a catalog snapshot
 * grouping those settings with mount, organization and layout ids and two revision numbers, and a
 * result that pairs the snapshot with account and file snapshots, a success flag and an optional
 * error message. Values are set only at creation, so changes produce copies.
 */
namespace RenvaTor.Runtime.Contracts;

using System;
using System.Collections.Immutable;

/// <summary>
/// Layout-mounted hardware connection editing settings.
/// </summary>
public sealed record HardwareConnectionSettings
{
	public string Mode { get; init; } = "";
	public string Port { get; init; } = "";
	public int BaudRate { get; init; }
	public string ConnectionId { get; init; } = "";
	public string LayoutId { get; init; } = "";
	public string DriverType { get; init; } = "";
	public string DisplayName { get; init; } = "";
	public string ConnectionString { get; init; } = "";
	public string DriverConfig { get; init; } = "";
	public bool CanTrackPower { get; init; }
	public bool CanLocoControl { get; init; }
	public bool CanTurnoutControl { get; init; }
	public bool CanDetection { get; init; }
	public bool CanSignalControl { get; init; }
	public bool CanRailCom { get; init; }
	public bool CanProgramming { get; init; }
	public bool IsPrimary { get; init; }
	/// <summary>
	/// Both flags start true, so settings built without them are enabled and auto-connect.
	/// </summary>
	public bool IsEnabled { get; init; } = true;
	public bool AutoConnect { get; init; } = true;
	public int SortOrder { get; init; }
	public int? SlotNumber { get; init; }
	public string Source { get; init; } = "renvatordesktop";

	/// <summary>
	/// Record types otherwise generate a ToString that prints every property, including
	/// ConnectionString and DriverConfig; this fixed text keeps all values out of any string built
	/// from the record.
	/// </summary>
	public override string ToString()
	{
		return "HardwareConnectionSettings(redacted)";
	}
}

public sealed record HardwareConnectionsSnapshot(
	Guid MountId,
	Guid OrganizationId,
	Guid LayoutId,
	long CatalogRevision,
	long DefinitionRevision,
	string LayoutName,
	ImmutableArray<HardwareConnectionSettings> Connections,
	bool EditingAvailable,
	string? EditingReason = null)
{
	/// <summary>No catalog read yet: no mount, organization or layout, and no connections.</summary>
	public static HardwareConnectionsSnapshot Empty { get; } = new(Guid.Empty, Guid.Empty, Guid.Empty, 0, 0,
		string.Empty, ImmutableArray<HardwareConnectionSettings>.Empty, false);
}

/// <summary>
/// Catalog is nullable independently of Success, so callers must check it before use.
/// </summary>
public sealed record HardwareConnectionsResult(
	bool Success,
	UserAccountSnapshot Account,
	OrganizationFilesSnapshot Files,
	HardwareConnectionsSnapshot? Catalog,
	string? ErrorMessage = null);
