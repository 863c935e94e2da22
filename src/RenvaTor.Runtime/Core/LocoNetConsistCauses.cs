namespace RenvaTor.Runtime.Core;

// Stable bounded causes for the consist link edges (LocoNet Library §5.7; Law 0032-A for the
// board's text). The outcome on a LocoNetConsistLink spells the edge out; the act's cause names
// the inference the actor draws from it — this board infers the host link and its break from the
// announce/confirm line pair in the act's own drain (ObserveConsistWrite in the reducer, the
// Repeater's inference over a compatible board's lines).
internal static class LocoNetConsistCauses
{
    // Every slot in the transaction linked to the host (or is the host of a new link).
    internal const string Linked = "loconet_consist_linked";

    // The transaction undid this board's own host link.
    internal const string Broken = "loconet_consist_link_broken";

    // The cause of the link edge this write records (Law 0032-A: the writer's receipt).
    internal static string For(LocoNetConsistLink link) =>
        link.Broken ? Broken : Linked;
}
