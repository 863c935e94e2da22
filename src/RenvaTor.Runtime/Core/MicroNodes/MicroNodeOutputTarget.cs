/*
 * Holds where a micro-node's output goes. Validate requires an input key with both protocol and
 * node id, and a valid address segment.
 */
namespace RenvaTor.Runtime.Core.MicroNodes;

internal sealed record MicroNodeOutputTarget(
    SensorInputKey Input,
    string Address)
{
    internal void Validate()
    {
        ArgumentNullException.ThrowIfNull(Input);
        if (Input.Protocol is null || Input.NodeId is null)
        {
            throw new InvalidDataException("micro_node_output_target_invalid");
        }
        MicroNodeVocabulary.RequireSegment(Address);
    }
}
