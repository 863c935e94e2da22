/*
 * Parses the stored JSON replay artifact with strict settings, confirms that it belongs to the
 * requested organization and layout, and passes its rows to
 * HardwareLearnRosterReader.ApplyMaterializations to build a roster from the seed.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Replays the stored "roster/learned-materializations.json" artifact onto a roster, the same way
/// the package database's materialization table is replayed. Any structural, size or scope fault
/// throws InvalidDataException.
/// </summary>
internal static class OrganizationLearnedRosterReader
{
    /// <summary>
    /// Numbers quoted as strings, unknown properties and nesting deeper than 12 all fail. Property
    /// names must match exactly in case. Each such failure raises a JsonException, which is turned
    /// into InvalidDataException below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 12,
        Converters = { new JsonStringEnumConverter<HardwareLearnCandidateKind>() }
    };

    internal static RuntimeRosterDefinition Apply(
        ReadOnlyMemory<byte> artifact, Guid organizationId, Guid layoutId, RuntimeRosterDefinition seed)
    {
        ArgumentNullException.ThrowIfNull(seed);
        if (organizationId == Guid.Empty || layoutId == Guid.Empty)
            throw new InvalidDataException("local_hardware_learn_materialization_scope_invalid");
        HardwareLearnReplayArtifact? stored;
        try
        {
            stored = JsonSerializer.Deserialize<HardwareLearnReplayArtifact>(artifact.Span, Json);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("local_hardware_learn_materialization_read_failed", exception);
        }
        // A JSON null literal yields null here. The header and every row must carry the requested
        // organization and layout ids. A default (uninitialized) materialization array is refused,
        // and so is a row count above HardwareLearnRosterReader.MaximumRows.
        if (stored is null || stored.SchemaVersion != 1 || stored.OrganizationId != organizationId || stored.LayoutId != layoutId ||
            stored.Materializations.IsDefault || stored.Materializations.Length > HardwareLearnRosterReader.MaximumRows ||
            stored.Materializations.Any(row => row is null || row.OrganizationId != organizationId || row.LayoutId != layoutId))
            throw new InvalidDataException("local_hardware_learn_materialization_scope_invalid");
        return HardwareLearnRosterReader.ApplyMaterializations(seed, stored.Materializations, true);
    }
}
