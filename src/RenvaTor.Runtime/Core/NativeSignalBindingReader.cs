/*
 * Reads optional signal head output bindings from a JSON array and checks each entry against the
 * declared masts. Bad identities abort the whole read. Other problems are kept as a per-binding
 * rejection code, so the caller still sees every entry in source order.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;
internal static class NativeSignalBindingReader
{
    // Driver family/address are deployment bindings; keeping them out of the route
    // universe prevents routing from growing an unverified hardware ontology.
    internal static IReadOnlyList<NativeSignalHeadBinding> Read(ReadOnlyMemory<byte>? source, IReadOnlyList<SignalMastDefinition> masts)
    {
        // A missing source means no bindings, while a present source that is not an array throws.
        if (source == null) return [];
        JsonElement root = RuntimeDefinitionJson.Parse(source.Value);
        if (root.ValueKind != JsonValueKind.Array) throw new InvalidDataException("signal_output_bindings_invalid");
        // ToDictionary throws if two masts share a MastId.
        Dictionary<Guid, SignalMastDefinition> mastById = masts.ToDictionary(mast => mast.MastId);
        HashSet<Guid> headIds = new();
        HashSet<(Guid MastId, int Ordinal)> ordinals = new();
        List<NativeSignalHeadBinding> bindings = new();
        foreach (JsonElement item in root.EnumerateArray())
        {
            Guid headId = RuntimeDefinitionJson.Id(item, "headId");
            Guid mastId = RuntimeDefinitionJson.Id(item, "mastId");
            Guid mastNodeId = RuntimeDefinitionJson.Id(item, "mastNodeId");
            int ordinal = RuntimeDefinitionJson.Number(item, "ordinal");
            // Ordinals are 1-based and unique per mast; a repeated head id, a repeated (mast,
            // ordinal) pair, an unknown mast or a mismatched mast node fails the entire read.
            if (!headIds.Add(headId) || !ordinals.Add((mastId, ordinal)) || ordinal < 1 || !mastById.TryGetValue(mastId, out SignalMastDefinition? mast) || mast.NodeId != mastNodeId) throw new InvalidDataException("signal_output_binding_identity_invalid");
            // A JSON null or an absent connectionId both leave the binding unbound.
            Guid? connectionId = RuntimeDefinitionJson.Field(item, "connectionId") is { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } ? null : RuntimeDefinitionJson.Id(item, "connectionId");
            string family = RuntimeDefinitionJson.Text(item, "driverFamily", "", true);
            int? address = null;
            // Checks run in a fixed precedence. For example, ordinal 3 on a mast with HeadCount 2
            // and no connection reports only signal_output_head_undeclared.
            string? rejection = ordinal > mast.HeadCount ? "signal_output_head_undeclared" : connectionId == null ? "signal_output_unbound" : !family.Equals("Se8cLocoNet", StringComparison.OrdinalIgnoreCase) ? "signal_output_family_unsupported" : null;
            // For this family the address is still decoded even when an earlier rejection is
            // already set.
            if (family.Equals("Se8cLocoNet", StringComparison.OrdinalIgnoreCase))
            {
                JsonElement se8c = RuntimeDefinitionJson.Field(item, "se8c");
                if (se8c.ValueKind == JsonValueKind.Object)
                {
                    int board = RuntimeDefinitionJson.Number(se8c, "board");
                    int head = RuntimeDefinitionJson.Number(se8c, "head");
                    address = NativeSignalEncoder.HeadBaseAddress(board, head);
                }
                // An address problem is reported only when nothing earlier rejected the binding.
                if (address == null && rejection == null) rejection = "signal_output_address_invalid";
            }
            // Clone gives an element that stays usable independently of the parsed document.
            bindings.Add(new(headId, mastId, mastNodeId, ordinal, connectionId, family, address, rejection, item.Clone()));
        }
        return Array.AsReadOnly(bindings.ToArray());
    }
}
