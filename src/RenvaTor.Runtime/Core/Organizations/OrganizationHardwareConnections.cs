/*
 * Reads and edits the hardware connection list stored as a JSON artifact inside an organization
 * layout design, and keeps a compatibility sidecar artifact beside it. Reading parses and
 * validates the stored artifact, then runs the rows through slot assignment. Apply inserts,
 * replaces or disables one connection against an expected definition revision. It returns a new
 * design with the revision raised by one and both artifacts rewritten, or the unchanged design
 * when the edit alters nothing. CompatibilityFloor reads the sidecar back to find the earliest
 * definition revision whose state still fits the current hardware.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Immutable;
using System.Text;
using NSec.Cryptography;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class OrganizationHardwareConnections
{
    internal const string ArtifactPath = "config/hardware.json";
    internal const string CompatibilityPath = "design/hardware-state-compatibility.json";

    internal static ImmutableArray<HardwareConnectionSettings> Read(OrganizationLayoutDesign design) =>
        HardwareSlotNumbers.Assign(ReadStored(design).Select(ToConfiguration).ToArray())
            .Select(Project).ToImmutableArray();

    internal static ImmutableArray<HardwareConnectionSettings> ReadStored(OrganizationLayoutDesign design)
    {
        // A missing or empty artifact is treated as corrupt, not as an empty list.
        if (!design.Artifacts.TryGetValue(ArtifactPath, out var bytes) || bytes.IsDefaultOrEmpty)
        {
            throw new InvalidDataException("organization_hardware_configuration_invalid");
        }

        var stored = HardwareConfigurationJson.Snapshot(design.LayoutId,
            HardwareConfigurationJson.ReadSeed(bytes.ToArray()), true);
        HardwareConfigurationDatabase.RequireExact(stored, "organization_hardware_configuration_invalid");
        return stored.Connections.Select(Project).ToImmutableArray();
    }

    /// <summary>
    /// Exactly one of connection (insert or replace) and clearId (disable) must be given. The input
    /// design is never mutated; callers get a copy via `with`.
    /// </summary>
    internal static (bool Changed, OrganizationLayoutDesign Design) Apply(OrganizationLayoutDesign design,
        long expectedRevision, HardwareConnectionSettings? connection, Guid? clearId, Guid operatorId,
        DateTimeOffset recordedAtUtc)
    {
        // Rejecting long.MaxValue keeps the later `expectedRevision + 1` from overflowing; a stale
        // caller revision surfaces as a conflict.
        if (design.DefinitionRevision != expectedRevision || expectedRevision <= 0 || expectedRevision == long.MaxValue)
        {
            throw new InvalidDataException("organization_definition_revision_conflict");
        }

        // Both null or both set fails, as does an empty clearId; timestamps must be UTC with
        // offset zero.
        if (operatorId == Guid.Empty || recordedAtUtc == DateTimeOffset.MinValue || recordedAtUtc.Offset != TimeSpan.Zero ||
            (connection is null == clearId is null || clearId == Guid.Empty))
        {
            throw new InvalidDataException("organization_hardware_configuration_invalid");
        }

        var connections = Read(design).ToList();
        // Snapshot of the pre-edit rows, used for the slot clash check and for no-op detection
        // after the list is mutated.
        var replaced = connections.ToArray();
        var identity = Guid.Empty;
        HardwareConnectionSettings updated;
        if (connection is not null)
        {
            var configured = HardwareConfigurationJson.NormalizeForWrite(ToConfiguration(connection), design.LayoutId);
            // Its return value is unused; any exception it throws aborts the apply before anything
            // changes.
            HardwareTransportEndpoint.From(configured);
            updated = Project(configured);
            if (HardwareConnectionCapabilities.Refusal(updated) is not null)
            {
                throw new InvalidDataException("organization_hardware_configuration_invalid");
            }

            // Guid.Parse throws FormatException if the normalized ConnectionId is not a GUID.
            identity = Guid.Parse(updated.ConnectionId);
        }
        else
        {
            identity = clearId!.Value;
            // SingleOrDefault also throws if two rows share the id.
            var previous = connections.SingleOrDefault(row => Guid.Parse(row.ConnectionId) == identity)
                ?? throw new InvalidDataException("organization_hardware_connection_unknown");
            // Keeps only identity, name, ordering and slot; every other field falls back to its
            // default, and the row is disabled with auto-connect off.
            updated = new HardwareConnectionSettings
            {
                ConnectionId = previous.ConnectionId, LayoutId = previous.LayoutId, DisplayName = previous.DisplayName,
                SortOrder = previous.SortOrder, SlotNumber = previous.SlotNumber, IsEnabled = false, AutoConnect = false
            };
        }

        // Only upserts are checked, and only against other rows with a non-blank driver type. For
        // example, requesting slot 3 while another driver row holds slot 3 throws slot_taken;
        // reusing the row's own slot does not.
        if (connection is not null && updated.SlotNumber is int requested && replaced.Any(row =>
                Guid.Parse(row.ConnectionId) != identity && !string.IsNullOrWhiteSpace(row.DriverType) &&
                row.SlotNumber == requested))
        {
            throw new InvalidDataException("organization_hardware_slot_taken");
        }

        var index = connections.FindIndex(row => Guid.Parse(row.ConnectionId) == identity);
        if (index < 0)
        {
            connections.Add(updated);
        }
        else
        {
            connections[index] = updated;
        }
        // Checked after insertion, so a list already at 4096 rows rejects a new row but still
        // allows replacements.
        if (connections.Count > 4096)
        {
            throw new InvalidDataException("organization_hardware_capacity_exceeded");
        }

        // The edited list is normalized and validated again as a whole before anything is written.
        var normalized = HardwareConfigurationJson.Snapshot(design.LayoutId, connections.Select(ToConfiguration), true);
        HardwareConfigurationDatabase.RequireExact(normalized, "organization_hardware_configuration_invalid");
        // Only edits to an existing row can be no-ops: the re-slotted result is compared element
        // by element with the pre-edit rows using the settings type's equality. A new row always
        // counts as a change.
        if (index >= 0 && HardwareSlotNumbers.Assign(normalized.Connections.ToArray()).Select(Project)
            .SequenceEqual(replaced))
        {
            return (false, design);
        }

        // Revision 7 becomes 8, and the sidecar records 8 with the compatible-from value read from
        // the pre-edit design.
        var compatibility = new OrganizationHardwareStateCompatibility(1, design.OrganizationId, design.LayoutId,
            expectedRevision + 1, OrganizationIndustrySpots.Read(design).CompatibleStateFromDefinitionRevision,
            operatorId, recordedAtUtc);
        return (true, design with
        {
            DefinitionRevision = expectedRevision + 1,
            Artifacts = design.Artifacts.SetItem(ArtifactPath, ImmutableArray.CreateRange(
                    Encoding.UTF8.GetBytes(normalized.Json)))
                .SetItem(CompatibilityPath, ImmutableArray.CreateRange(
                    JsonSerializer.SerializeToUtf8Bytes(compatibility, Json)))
        });
    }

    internal static OrganizationHardwareStateCompatibility? ReadStateCompatibility(OrganizationLayoutDesign design)
    {
        // An absent sidecar is valid and yields null; a present but malformed one throws.
        if (!design.Artifacts.TryGetValue(CompatibilityPath, out var bytes))
        {
            return null;
        }
        try
        {
            // Caps the sidecar at 4096 bytes before parsing.
            if (bytes.IsDefaultOrEmpty || bytes.Length > 4096) { throw new InvalidDataException("organization_hardware_configuration_invalid"); }
            using var document = JsonDocument.Parse(bytes.ToArray());
            if (!SidecarJwtSigner.IsUniqueObject(document.RootElement)) { throw new InvalidDataException("organization_hardware_configuration_invalid"); }
            var compatibility = JsonSerializer.Deserialize<OrganizationHardwareStateCompatibility>(document.RootElement, Json);
            // Requires DefinitionRevision in (1, current] and
            // CompatibleStateFromDefinitionRevision in [1, DefinitionRevision), plus a matching
            // organization and layout, a non-empty operator and a UTC timestamp.
            if (compatibility is null || compatibility.SchemaVersion != 1 ||
                compatibility.OrganizationId != design.OrganizationId || compatibility.LayoutId != design.LayoutId ||
                compatibility.DefinitionRevision <= 1 || compatibility.DefinitionRevision > design.DefinitionRevision ||
                compatibility.CompatibleStateFromDefinitionRevision <= 0 ||
                compatibility.CompatibleStateFromDefinitionRevision >= compatibility.DefinitionRevision ||
                compatibility.OperatorId == Guid.Empty || compatibility.RecordedAtUtc == DateTimeOffset.MinValue ||
                compatibility.RecordedAtUtc.Offset != TimeSpan.Zero)
            {
                throw new InvalidDataException("organization_hardware_configuration_invalid");
            }
            return compatibility;
        }
        catch (JsonException exception)
        {
            // Malformed JSON from parsing or deserialization is reported with the same error code
            // as the other checks.
            throw new InvalidDataException("organization_hardware_configuration_invalid", exception);
        }
    }

    /// <summary>
    /// Returns the lowest definition revision whose state may be reused.
    /// </summary>
    internal static long CompatibilityFloor(OrganizationLayoutDesign design)
    {
        var compatibility = ReadStateCompatibility(design);
        // A sidecar written for an older revision no longer applies. With the design and sidecar
        // both at revision 8 and compatible-from 5, the floor is 5; once the design moves to 9,
        // the floor becomes 9.
        return compatibility is null || compatibility.DefinitionRevision != design.DefinitionRevision
            ? design.DefinitionRevision : compatibility.CompatibleStateFromDefinitionRevision;
    }

    /// <summary>
    /// Copies the same fields as ToConfiguration in the opposite direction, so a round trip keeps
    /// every listed field; a field added to one must be added to both.
    /// </summary>
    private static HardwareConnectionSettings Project(HardwareConnectionConfiguration row) => new()
    {
        Mode = row.Mode, Port = row.Port, BaudRate = row.BaudRate, ConnectionId = row.ConnectionId,
        LayoutId = row.LayoutId, DriverType = row.DriverType, DisplayName = row.DisplayName,
        ConnectionString = row.ConnectionString, DriverConfig = row.DriverConfig,
        CanTrackPower = row.CanTrackPower, CanLocoControl = row.CanLocoControl,
        CanTurnoutControl = row.CanTurnoutControl, CanDetection = row.CanDetection,
        CanSignalControl = row.CanSignalControl, CanRailCom = row.CanRailCom,
        CanProgramming = row.CanProgramming, IsPrimary = row.IsPrimary, IsEnabled = row.IsEnabled,
        AutoConnect = row.AutoConnect, SortOrder = row.SortOrder, SlotNumber = row.SlotNumber, Source = row.Source
    };

    internal static HardwareConnectionConfiguration ToConfiguration(HardwareConnectionSettings row) =>
        new()
        {
            Mode = row.Mode, Port = row.Port, BaudRate = row.BaudRate, ConnectionId = row.ConnectionId,
            LayoutId = row.LayoutId, DriverType = row.DriverType, DisplayName = row.DisplayName,
            ConnectionString = row.ConnectionString, DriverConfig = row.DriverConfig,
            CanTrackPower = row.CanTrackPower, CanLocoControl = row.CanLocoControl,
            CanTurnoutControl = row.CanTurnoutControl, CanDetection = row.CanDetection,
            CanSignalControl = row.CanSignalControl, CanRailCom = row.CanRailCom,
            CanProgramming = row.CanProgramming, IsPrimary = row.IsPrimary, IsEnabled = row.IsEnabled,
            AutoConnect = row.AutoConnect, SortOrder = row.SortOrder, SlotNumber = row.SlotNumber, Source = row.Source
        };

    /// <summary>
    /// Extends the shared protocol options: unknown JSON members, missing constructor parameters
    /// and property names that differ only in case all make sidecar deserialization fail.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true, PropertyNameCaseInsensitive = false
    };
}
