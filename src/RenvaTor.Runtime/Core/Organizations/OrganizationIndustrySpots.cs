/*
 * Reads and edits the industry spots of one layout design, which are kept as a JSON artifact
 * inside OrganizationLayoutDesign. Read enforces size caps, parses the layout graph and roster,
 * loads the spots through ReadArtifact and checks each spot against an industry node and an edge
 * that touches it. It then builds per-site placement data and the sorted car types. Apply checks
 * one upsert or removal, rewrites the whole artifact at the next definition revision and runs Read
 * on the result before returning it. CompatibleState decides whether state saved at an older
 * revision still fits the current definition.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class OrganizationIndustrySpots
{
    /// <summary>
    /// Key of the spots artifact in design.Artifacts. Read rejects any other spelling of this path
    /// that differs only in letter case.
    /// </summary>
    internal const string ArtifactPath = "design/industry-spots.json";
    /// <summary>
    /// Both ReadArtifact and Apply enforce this 2 MiB limit, so Apply never writes bytes that
    /// ReadArtifact would refuse.
    /// </summary>
    internal const int MaximumBytes = 2 * 1024 * 1024;

    /// <summary>
    /// The serializer is case-sensitive, rejects unknown members, enforces required constructor
    /// parameters, accepts only real JSON numbers and limits depth to 12. Apply also uses it to
    /// compare two spots by their serialized text.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        NumberHandling = JsonNumberHandling.Strict,
        MaxDepth = 12
    };

    /// <summary>
    /// Throws InvalidDataException with a reason code for any bad input. Apply calls it once before
    /// an edit and once after.
    /// </summary>
    internal static OrganizationIndustrySpotCatalog Read(OrganizationLayoutDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);

        if (design.OrganizationId == Guid.Empty ||
            design.LayoutId == Guid.Empty ||
            design.DefinitionRevision <= 0 ||
            design.Definition.IsDefaultOrEmpty ||
            design.Definition.Length > 16 * 1024 * 1024 ||
            design.Artifacts is null ||
            !OrganizationFileStore.WithinArtifactCap(design.Artifacts))
        {
            throw Invalid("organization_industry_spot_design_invalid");
        }

        // The running total starts with the definition and adds each artifact, each one capped at
        // 16 MiB. It is a long and must stay within 128 MiB in all. Example: a 100 MiB definition
        // plus two 15 MiB artifacts reaches 130 MiB and fails.
        var total = (long)design.Definition.Length;
        foreach (var (path, bytes) in design.Artifacts)
        {
            // A path such as "Design/Industry-Spots.json" is refused. It equals ArtifactPath when
            // case is ignored but not exactly, so the exact lookup in ReadArtifact would pass it
            // by.
            if (path.Equals(ArtifactPath, StringComparison.OrdinalIgnoreCase) &&
                path != ArtifactPath)
            {
                throw Invalid("organization_industry_spot_artifact_invalid");
            }

            if (bytes.IsDefault || bytes.Length > 16 * 1024 * 1024)
            {
                throw Invalid("organization_artifact_size_invalid");
            }

            total += bytes.Length;
            if (total > 128L * 1024 * 1024)
            {
                throw Invalid("organization_catalog_size_limit");
            }
        }

        var graph = LayoutRuntimeDefinitionReader.Read(
            design.LayoutId,
            design.Definition.ToArray());
        // Lists each distinct rolling stock type of the non-locomotive cars, sorted ordinally.
        // Apply accepts only these types in AcceptedCarTypes.
        var carTypes = ImmutableArray.CreateRange(
            RuntimeRosterReader.Read(
                    Artifact(design, "roster/inventory.json"),
                    Artifact(design, "roster/consists.json"),
                    null)
                .Inventory
                .Where(car => !car.IsLocomotive && !string.IsNullOrWhiteSpace(car.RollingStockType))
                .Select(car => car.RollingStockType)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal));
        // A design without the artifact has no spots. Otherwise the spots are ordered by SpotId.
        var revision = ReadArtifact(design);
        var spots = revision is null
            ? ImmutableArray<IndustrySpotDefinition>.Empty
            : ImmutableArray.CreateRange(revision.Spots.Select(row => row.Spot).OrderBy(spot => spot.SpotId));
        // ToDictionary throws on duplicate ids, so a graph with a repeated node or edge id fails
        // here.
        var byNode = graph.Nodes.ToDictionary(node => node.Id);
        var geometry = graph.Edges.ToDictionary(edge => edge.Id);
        // Each spot must pass ValidDefinition and name an Industry node. Its edge must touch that
        // node, and ToMm may not exceed the edge length.
        foreach (var spot in spots)
        {
            RequireSpot(spot);
            if (!byNode.TryGetValue(spot.IndustryNodeId, out var node) ||
                node.Kind != RuntimeGraphNodeKind.Industry)
            {
                throw Invalid("organization_industry_spot_site_unknown");
            }

            if (!geometry.TryGetValue(spot.EdgeId, out var edge) ||
                (edge.SourceNodeId != node.Id && edge.TargetNodeId != node.Id) ||
                spot.ToMm > edge.LengthMm)
            {
                throw Invalid("organization_industry_spot_geometry_invalid");
            }
        }

        // Each industry node, ordered by id, becomes a site. Its placement edges are its measured
        // incident edges, labelled "source to target". It carries the spots whose IndustryNodeId
        // matches it.
        var sites = ImmutableArray.CreateRange(
            graph.Nodes
                .Where(node => node.Kind == RuntimeGraphNodeKind.Industry)
                .OrderBy(node => node.Id)
                .Select(node => new SimulationIndustrySite(
                    node.Id,
                    Label(node.Name, 256),
                    ImmutableArray.CreateRange(graph.Edges
                        .Where(edge => edge.IsMeasured &&
                                       (edge.SourceNodeId == node.Id || edge.TargetNodeId == node.Id))
                        .OrderBy(edge => edge.Id)
                        .Select(edge => new SimulationPlacementEdge(
                            edge.Id,
                            Label(byNode[edge.SourceNodeId].Name + " to " + byNode[edge.TargetNodeId].Name, 512),
                            edge.LengthMm,
                            edge.IsBidirectional))))
                {
                    Spots = ImmutableArray.CreateRange(spots.Where(spot => spot.IndustryNodeId == node.Id))
                }));
        // The compatibility floor is the smaller of the hardware floor and the spot floor. The
        // spot floor is the artifact's stored value only when the artifact was written at the
        // current revision, otherwise the current revision itself. Example: revision 7 with an
        // artifact at 7 and floor 5, and hardware floor 6, gives 5. With the artifact at 6, the
        // result is min(6, 7) = 6.
        return new OrganizationIndustrySpotCatalog(
            design.OrganizationId,
            design.LayoutId,
            design.DefinitionRevision,
            sites,
            spots,
            carTypes,
            Math.Min(
                OrganizationHardwareConnections.CompatibilityFloor(design),
                (revision?.DefinitionRevision == design.DefinitionRevision
                    ? revision.CompatibleStateFromDefinitionRevision
                    : design.DefinitionRevision)));
    }

    /// <summary>
    /// Pass exactly one of spot (insert or replace) or removeId. expectedDefinitionRevision must
    /// match the design, which catches concurrent edits. An upsert that matches the stored spot
    /// returns Changed false and the same design.
    /// </summary>
    internal static (bool Changed, OrganizationLayoutDesign Design) Apply(
        OrganizationLayoutDesign design,
        long expectedDefinitionRevision,
        IndustrySpotDefinition? spot,
        Guid? removeId,
        Guid operatorId,
        DateTimeOffset recordedAtUtc)
    {
        if (design.DefinitionRevision != expectedDefinitionRevision ||
            expectedDefinitionRevision <= 0)
        {
            throw Invalid("organization_definition_revision_conflict");
        }

        // recordedAtUtc must be a real UTC timestamp: offset zero and not MinValue.
        if (operatorId == Guid.Empty ||
            recordedAtUtc == DateTimeOffset.MinValue ||
            recordedAtUtc.Offset != TimeSpan.Zero)
        {
            throw Invalid("organization_industry_spot_operator_invalid");
        }

        // Having both spot and removeId null, or both set, fails the equality test. An empty
        // removeId is also refused.
        if ((spot is null) == (removeId is null) ||
            removeId == Guid.Empty)
        {
            throw Invalid("organization_industry_spot_edit_invalid");
        }

        // Read checks the current design first and supplies the allowed car types and the floor
        // that the new artifact keeps.
        var catalog = Read(design);
        var artifact = ReadArtifact(design);
        var rows = (artifact?.Spots ?? ImmutableArray<StoredSpot>.Empty).ToDictionary(row => row.Spot.SpotId);
        if (spot is not null)
        {
            RequireSpot(spot);
            if (spot.AcceptedCarTypes.Any(type => !catalog.CarTypes.Contains(type, StringComparer.Ordinal)))
            {
                throw Invalid("organization_industry_spot_car_type_unknown");
            }

            // Sorting the car types makes lists that differ only in order compare equal below, and
            // gives the stored order a fixed form.
            spot = spot with
            {
                AcceptedCarTypes = ImmutableArray.CreateRange(
                    spot.AcceptedCarTypes.Order(StringComparer.Ordinal))
            };
            if (rows.TryGetValue(spot.SpotId, out var current))
            {
                // ImmutableArray equality compares the underlying array, so record equality would
                // not match equal lists. The serialized JSON is compared instead. Row metadata is
                // left out, so an identical upsert does not bump the revision.
                var left = JsonSerializer.Serialize(spot, Json);
                var right = JsonSerializer.Serialize(current.Spot, Json);
                if (left == right)
                {
                    return (false, design);
                }
            }
        }
        else if (!rows.Remove(removeId!.Value))
        {
            throw Invalid("organization_industry_spot_unknown");
        }

        // Guards the + 1 below against overflow.
        if (design.DefinitionRevision == long.MaxValue)
        {
            throw Invalid("organization_definition_revision_conflict");
        }

        var nextRevision = design.DefinitionRevision + 1;
        if (spot is not null)
        {
            // Only the upserted row gets the new revision, operator and time. All other rows keep
            // their own stamps.
            rows[spot.SpotId] = new StoredSpot(spot, nextRevision, operatorId, recordedAtUtc);
        }

        // The same 1,024-row limit that ReadArtifact enforces.
        if (rows.Count > 1_024)
        {
            throw Invalid("organization_industry_spot_capacity_exceeded");
        }

        // Carries over the floor from Read. That floor is at most the current revision, which is
        // below nextRevision, so ReadArtifact's check that the floor is lower than the stored
        // revision holds.
        var stored = new StoredArtifact(
            1,
            design.OrganizationId,
            design.LayoutId,
            nextRevision,
            catalog.CompatibleStateFromDefinitionRevision,
            operatorId,
            recordedAtUtc,
            ImmutableArray.CreateRange(rows.Values.OrderBy(row => row.Spot.SpotId)));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(stored, Json);
        if (bytes.Length > MaximumBytes)
        {
            throw Invalid("organization_industry_spot_capacity_exceeded");
        }

        // SetItem adds the artifact or replaces it under the exact path.
        var next = design with
        {
            DefinitionRevision = nextRevision,
            Artifacts = design.Artifacts.SetItem(ArtifactPath, ImmutableArray.CreateRange(bytes))
        };
        // Reading the new design checks the full result, so an invalid design throws here instead
        // of being returned.
        Read(next);
        return (true, next);
    }

    /// <summary>
    /// Copies the bytes, or returns null when the path is absent.
    /// </summary>
    private static ReadOnlyMemory<byte>? Artifact(OrganizationLayoutDesign design, string path) =>
        design.Artifacts.TryGetValue(path, out var bytes) ? (ReadOnlyMemory<byte>?)bytes.ToArray() : null;

    /// <summary>
    /// Returns null when the artifact is absent. Any other problem throws InvalidDataException, and
    /// JsonException is wrapped in it.
    /// </summary>
    private static StoredArtifact? ReadArtifact(OrganizationLayoutDesign design)
    {
        if (!design.Artifacts.TryGetValue(ArtifactPath, out var bytes))
        {
            return null;
        }

        if (bytes.IsDefaultOrEmpty || bytes.Length > MaximumBytes)
        {
            throw Invalid("organization_industry_spot_artifact_invalid");
        }

        try
        {
            // The document is parsed once on its own so that Unique can reject duplicate property
            // names before deserializing.
            using var document = JsonDocument.Parse(bytes.AsMemory(), new JsonDocumentOptions { MaxDepth = 12 });
            Unique(document.RootElement);
            var stored = JsonSerializer.Deserialize<StoredArtifact>(bytes.AsSpan(), Json) ??
                throw Invalid("organization_industry_spot_artifact_invalid");
            // Enforces the stored invariants. The floor must be positive and below the artifact
            // revision, and the artifact revision may not be newer than the design. Every row
            // revision must be positive and no newer than the artifact, and SpotIds must be
            // unique.
            if (stored.SchemaVersion != 1 ||
                stored.OrganizationId != design.OrganizationId ||
                stored.LayoutId != design.LayoutId ||
                stored.DefinitionRevision <= 0 ||
                stored.DefinitionRevision > design.DefinitionRevision ||
                stored.CompatibleStateFromDefinitionRevision <= 0 ||
                stored.CompatibleStateFromDefinitionRevision >= stored.DefinitionRevision ||
                stored.OperatorId == Guid.Empty ||
                stored.RecordedAtUtc == DateTimeOffset.MinValue ||
                stored.RecordedAtUtc.Offset != TimeSpan.Zero ||
                stored.Spots.IsDefault ||
                stored.Spots.Length > 1_024 ||
                stored.Spots.Any(row => row is null ||
                                       row.Spot is null ||
                                       row.DefinitionRevision <= 0 ||
                                       row.DefinitionRevision > stored.DefinitionRevision ||
                                       row.OperatorId == Guid.Empty ||
                                       row.RecordedAtUtc == DateTimeOffset.MinValue ||
                                       row.RecordedAtUtc.Offset != TimeSpan.Zero) ||
                stored.Spots.Select(row => row.Spot.SpotId).Distinct().Count() != stored.Spots.Length)
            {
                throw Invalid("organization_industry_spot_artifact_invalid");
            }

            return stored;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("organization_industry_spot_artifact_invalid", exception);
        }
    }

    private static void RequireSpot(IndustrySpotDefinition spot)
    {
        if (!ValidDefinition(spot))
        {
            throw Invalid("organization_industry_spot_edit_invalid");
        }
    }

    /// <summary>
    /// Example of a valid spot: FromMm 0, ToMm 1500, capacity 1 to 512, and cycles with 0 ≤
    /// MinimumCycles ≤ MaximumCycles ≤ 365. ToMm must exceed FromMm, so a zero-length spot fails.
    /// </summary>
    internal static bool ValidDefinition(IndustrySpotDefinition spot) =>
        spot is not null &&
        spot.SpotId != Guid.Empty &&
        spot.IndustryNodeId != Guid.Empty &&
        spot.EdgeId != Guid.Empty &&
        Text(spot.Name, 120) &&
        Text(spot.Commodity, 128) &&
        spot.Operation is "load" or "unload" &&
        double.IsFinite(spot.FromMm) &&
        double.IsFinite(spot.ToMm) &&
        spot.FromMm >= 0 &&
        spot.ToMm > spot.FromMm &&
        spot.ToMm <= 1_000_000 &&
        spot.CapacityCars is >= 1 and <= 512 &&
        !spot.AcceptedCarTypes.IsDefault &&
        spot.AcceptedCarTypes.Length <= 64 &&
        spot.AcceptedCarTypes.All(type => Text(type, 128)) &&
        spot.AcceptedCarTypes.Distinct(StringComparer.Ordinal).Count() == spot.AcceptedCarTypes.Length &&
        spot.MinimumCycles >= 0 &&
        spot.MaximumCycles >= spot.MinimumCycles &&
        spot.MaximumCycles <= 365;

    /// <summary>
    /// State is compatible when the saved revision is the current one. It is also compatible when
    /// the spot catalog or the hardware compatibility, built at the current revision, admits it in
    /// the range from its floor up to but not including the current revision. Example: current 9
    /// with catalog floor 6 accepts 6, 7 and 8 but rejects 5.
    /// </summary>
    internal static bool CompatibleState(
        LayoutRuntimeDefinition definition,
        long currentRevision,
        long savedRevision)
    {
        if (savedRevision <= 0)
        {
            return false;
        }

        return savedRevision == currentRevision ||
               (definition.IndustrySpots is
                    { } catalog &&
                        catalog.DefinitionRevision == currentRevision &&
                        savedRevision >= catalog.CompatibleStateFromDefinitionRevision &&
                        savedRevision < currentRevision) ||
               (definition.HardwareStateCompatibility is
                    { } hardware &&
                        hardware.DefinitionRevision == currentRevision &&
                        savedRevision >= hardware.CompatibleStateFromDefinitionRevision &&
                        savedRevision < currentRevision);
    }

    /// <summary>
    /// A value passes if it is not blank, is within maximum, has no leading or trailing whitespace
    /// and has no control characters.
    /// </summary>
    private static bool Text(string? value, int maximum) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length <= maximum &&
        value == value.Trim() &&
        !value.Any(char.IsControl);

    /// <summary>
    /// Strips control characters and trims, falling back to "Industry track" when nothing is left.
    /// It cuts to maximum chars, backing off one more char when the cut would end on a high
    /// surrogate. Example: maximum 256 with a surrogate pair at positions 256 and 257 returns 255
    /// chars.
    /// </summary>
    private static string Label(string value, int maximum)
    {
        var display = new string(value.Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (display.Length == 0)
        {
            return "Industry track";
        }

        var length = Math.Min(display.Length, maximum);
        if (char.IsHighSurrogate(display[length - 1]))
        {
            length--;
        }

        return display[..length];
    }

    /// <summary>
    /// Recursively rejects objects whose property names repeat when case is ignored, at any depth.
    /// </summary>
    private static void Unique(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw Invalid("organization_industry_spot_artifact_invalid");
                }

                Unique(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                Unique(child);
            }
        }
    }

    /// <summary>
    /// Every rejection in this class uses InvalidDataException with a reason code as its message.
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new(reason);

    /// <summary>
    /// The JSON shape of the artifact. SchemaVersion must be 1.
    /// </summary>
    private sealed record StoredArtifact(
        int SchemaVersion,
        Guid OrganizationId,
        Guid LayoutId,
        long DefinitionRevision,
        long CompatibleStateFromDefinitionRevision,
        Guid OperatorId,
        DateTimeOffset RecordedAtUtc,
        ImmutableArray<StoredSpot> Spots);

    /// <summary>
    /// One stored spot, with the revision, operator and time of its last write.
    /// </summary>
    private sealed record StoredSpot(
        IndustrySpotDefinition Spot,
        long DefinitionRevision,
        Guid OperatorId,
        DateTimeOffset RecordedAtUtc);
}
