using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The native train-capacity fact projection the block-reservation "train doesn't fit
/// the block" gate needs as a fresh input: the block's maximum admitted train length,
/// resolved from the block's own definition.
/// </summary>
internal static class NativeBlockTrainCapacity
{
    /// <summary>
    /// The block's admitted maximum train length, resolved from its own node definition
    /// and any block-segment panel cells' configuration: null when the block declares no
    /// length, and — fail-closed — also when its definition exists but is malformed
    /// (the capacity gate must not treat a malformed definition as "no limit").
    /// A block whose node and panel cells declare different lengths is unresolvable
    /// (also <b>null</b>): a silent first-wins pick would be a non-deterministic
    /// capacity decision.
    /// </summary>
    internal static double? MaximumTrainLengthMm(LayoutRuntimeDefinition layout, Guid blockId)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var blockNode = layout.Nodes.FirstOrDefault(node => node.Id == blockId);
        if (blockNode is null)
        {
            return null;
        }
        // The block node's own configuration is read first, then every panel cell bound to the
        // block that is a block segment or whose type code starts with "block", in any case.
        var configurations = layout.PanelDocument.TopologyPanels
            .SelectMany(panel => panel.Cells)
            .Where(cell =>
                cell.GraphNodeId == blockId
                && (cell.IsBlockSegment
                    || cell.ElementTypeCode.StartsWith(
                        "block",
                        StringComparison.OrdinalIgnoreCase)))
            .Select(cell => cell.ConfigJson)
            .Prepend(blockNode.ConfigJson);
        double? found = null;
        foreach (var configuration in configurations)
        {
            // Blank or oversized texts are skipped and add no length; the 16777216-character cap
            // matches the parse limit below.
            if (string.IsNullOrWhiteSpace(configuration)
                || configuration.Length > 16777216)
            {
                continue;
            }
            try
            {
                var rootValue = BlockGovernedConfiguration.Root(
                    RuntimeDefinitionJson.Parse(
                        Encoding.UTF8.GetBytes(configuration),
                        16777216));
                // A configuration that parses but gives no governed root fails closed for the
                // whole block, not just for this entry.
                if (rootValue is null)
                {
                    return null;
                }
                var root = rootValue.Value;
                var value = RuntimeBlockLength.MaximumTrainLengthMm(root);
                // An entry that declares no length is skipped, so one declared length among blank
                // entries still resolves.
                if (value is null)
                {
                    continue;
                }
                // Lengths differing by more than 0.000001 mm conflict: for example 1200 and 1250
                // give null, while 1200 and 1200.0000001 resolve to 1200.
                if (found is { } prior && Math.Abs(prior - value.Value) > 0.000001)
                {
                    return null;
                }

                found = value.Value;
            }
            catch (Exception exception) when (exception is JsonException
                or InvalidDataException
                or InvalidOperationException
                or EncoderFallbackException)
            {
                // fail closed: an unreadable definition has no resolvable capacity
                return null;
            }
        }

        // Null when no entry declares a length; otherwise the single agreed length.
        return found;
    }
}
