/*
 * Keeps the list of cab intentions under the gate and moves it in and out of JSON. The list is
 * restored from operational data, written into a JSON object under CabField, and saved text is
 * parsed and accepted. Parsing is strict: the root must be an object, with no duplicate or
 * case-variant property names, no unknown members, schema version 1 and the current layout. The
 * same validation runs on both the write path and the read path, so a list that fails it is
 * neither written nor accepted.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    internal ImmutableArray<NativePhysicalCabIntention> CaptureCabIntentions()
    {
        lock (gate)
        {
            // A default array is turned into an empty one, so callers never receive a default
            // ImmutableArray.
            return cabIntentions.IsDefaultOrEmpty
                ? []
                : cabIntentions;
        }
    }

    private void InitializeCabAssignments(bool restored)
    {
        if (!restored)
        {
            cabIntentions = [];
            return;
        }
        // A restored world parses its stored cab state, and an invalid stored state throws here.
        cabIntentions = ReadCabIntentions(operationalData,
            scope.OrganizationId, scope.LayoutId);
    }

    private void AttachCabIntentions(
        JsonObject data,
        ImmutableArray<NativePhysicalCabIntention>? proposed = null)
    {
        // A proposed list takes priority over the current one. It is validated before anything is
        // written, so a failure leaves data unchanged.
        ImmutableArray<NativePhysicalCabIntention> values = proposed ??
            (cabIntentions.IsDefaultOrEmpty ? [] : cabIntentions);
        ValidateCabIntentions(values, scope.OrganizationId, scope.LayoutId);
        data[CabField] = JsonSerializer.SerializeToNode(
            new NativePhysicalCabState(1, scope.LayoutId, values),
            AccountProtocol.Json);
    }

    private void AcceptSavedCabAssignments(string json)
    {
        // The field is assigned only after parsing succeeds, so a bad payload keeps the previous
        // list.
        cabIntentions = ReadCabIntentions(json, scope.OrganizationId,
            scope.LayoutId);
    }

    private void ValidatePhysicalCabAssignments(string json)
    {
        // Parses only for validation. The result is discarded and nothing is stored.
        _ = ReadCabIntentions(json, scope.OrganizationId, scope.LayoutId);
    }

    private static ImmutableArray<NativePhysicalCabIntention> ReadCabIntentions(
        string json,
        Guid organizationId,
        Guid layoutId)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("native_physical_cab_state_invalid");
        }
        // Names are compared ignoring case, so properties named "a" and "A" together throw.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                throw Invalid("native_physical_cab_state_invalid");
            }
            // A name that matches CabField only when case is ignored throws, so the case-sensitive
            // lookup below cannot miss a variant spelling.
            if (string.Equals(property.Name, CabField,
                    StringComparison.OrdinalIgnoreCase) &&
                property.Name != CabField)
            {
                throw Invalid("native_physical_cab_state_invalid");
            }
        }
        if (!root.TryGetProperty(CabField, out JsonElement element))
        {
            // A missing cab field means there are no intentions. It is not an error.
            return [];
        }
        // The shared options are copied, so the stricter settings apply only to this read.
        JsonSerializerOptions options = new(AccountProtocol.Json)
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true
        };
        // A JSON null in the field deserializes to null and is rejected.
        NativePhysicalCabState state = JsonSerializer.Deserialize<
            NativePhysicalCabState>(element, options) ??
            throw Invalid("native_physical_cab_state_invalid");
        if (state.SchemaVersion != 1 || state.LayoutId != layoutId)
        {
            throw Invalid("native_physical_cab_state_invalid");
        }
        ValidateCabIntentions(state.Intentions, organizationId, layoutId);
        return state.Intentions.IsDefaultOrEmpty ? [] : state.Intentions;
    }

    private static void ValidateCabIntentions(
        ImmutableArray<NativePhysicalCabIntention> intentions,
        Guid organizationId,
        Guid layoutId)
    {
        if (intentions.IsDefault)
        {
            throw Invalid("native_physical_cab_state_invalid");
        }
        // At most 500 intentions are allowed.
        if (intentions.Length > 500)
        {
            throw Invalid("native_physical_cab_catalog_capacity");
        }
        // Each train may appear once, and each connection-and-cab pair may be taken by only one
        // intention.
        HashSet<Guid> trains = [];
        HashSet<(Guid Connection, string Cab)> busy = [];
        foreach (NativePhysicalCabIntention item in intentions)
        {
            if (item is null ||
                item.OrganizationId != organizationId ||
                item.LayoutId != layoutId ||
                item.TrainId == Guid.Empty ||
                item.SourceConnectionId == Guid.Empty ||
                item.VirtualAddress is < 1 or > 9983 ||
                !PhysicalCabAssignmentProtocol.ValidCabId(item.CabId) ||
                !PhysicalCabAssignmentProtocol.ValidName(
                    item.SourceConnectionName) ||
                item.RecordedAtUtc == default ||
                item.RecordedAtUtc.Offset != TimeSpan.Zero ||
                !trains.Add(item.TrainId) ||
                !busy.Add((item.SourceConnectionId, item.CabId)))
            {
                throw Invalid("native_physical_cab_state_invalid");
            }
        }
        // The limit is measured in UTF-8 bytes of the whole serialized state, 8,388,608 bytes,
        // which is 8 × 1024 × 1024.
        byte[] encoded = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new NativePhysicalCabState(1, layoutId, intentions),
            AccountProtocol.Json));
        if (encoded.Length > 8_388_608)
        {
            throw Invalid("native_physical_cab_capacity_exceeded");
        }
    }
}
