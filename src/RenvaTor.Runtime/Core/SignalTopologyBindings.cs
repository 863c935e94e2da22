/*
 * Builds a mounted signal topology from a runtime layout. Relations and issues are derived once
 * for the whole layout. One binding is then produced per identity key, taken from signal masts
 * plus signal hardware bindings whose target is not a mast node. Each binding uses one source
 * relation, preferring one with a Block criterion, to fill in destination, protecting block and
 * turnouts. System selections are attached to the bindings at the end.
 */
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal static class SignalTopologyBindings
{
internal static MountedSignalTopology Build(LayoutRuntimeDefinition layout, SignalDerivationLimits? limits = null,
CancellationToken cancellationToken = default, bool nativeDirectionalMasts = false)
{
var topology = SignalTopologyDeriver.Derive(SignalTopologyInput.FromLayout(layout, nativeDirectionalMasts), limits, cancellationToken);
var identities = SignalIdentities.For(layout);
// Keyed by normalized mast id so a relation's DestMastId can be resolved back to its mast;
// duplicate normalized ids make ToDictionary throw.
var masts = layout.SignalMasts.ToDictionary(m => SignalTopologyIdentity.Normalize(m.MastId.ToString()), StringComparer.Ordinal);
var mastNodes = layout.SignalMasts.Select(m => m.NodeId).ToHashSet();
var identityIds = layout.SignalMasts.Select(identities.KeyOf)
    .Concat(layout.HardwareBindings.Where(b => b.Target == RuntimeHardwareTarget.Signal && !mastNodes.Contains(b.TargetId)).Select(b => b.TargetId))
    .Distinct().Order().ToArray();
var systems = SignalSystemSelector.Select(layout, identityIds);
var result = new List<SignalTopologyBinding>();
foreach (var id in identityIds)
{
    cancellationToken.ThrowIfCancellationRequested();
    var mast = identities.MastOf(id);
    // An identity with no mast gets an empty binding with head count 1 and a signal_mast_missing
    // issue.
    if (mast is null) { result.Add(new(id, null, null, default, Array.Empty<string>(), 1, default, Array.Empty<SignalRelation>(),
        [new SignalTopologyIssue("signal_mast_missing", SignalTopologyIdentity.Normalize(id.ToString()))])); continue; }
    var source = SignalTopologyIdentity.Normalize(mast.MastId.ToString());
    var relations = topology.Relations.Where(r => r.SourceMastId == source).ToArray();
    // Falls back to the first relation when none has a Block criterion; this is null when the mast
    // has no relations.
    var relation = relations.FirstOrDefault(r => r.Criteria.Any(c => c.Kind == "Block")) ?? relations.FirstOrDefault();
    var dest = relation?.DestMastId is { } destination && masts.TryGetValue(destination, out var destMast) ? identities.KeyOf(destMast) : (Guid?)null;
    var block = relation?.Criteria.FirstOrDefault(c => c.Kind == "Block")?.TargetId;
    // Issues with a null MastId are layout-wide and are copied into every binding.
    var issues = topology.Issues.Where(i => i.MastId == source || i.MastId is null).ToList();
    if (block is null)
        issues.Add(new SignalTopologyIssue("signal_protecting_block_missing", SignalTopologyIdentity.Normalize(id.ToString()), source));
    // A block target that does not parse as a Guid gives a null block id without adding the
    // missing-block issue.
    result.Add(new(id, mast.MastId, dest, block is not null && Guid.TryParse(block, out var blockId) ? blockId : null,
        (relation?.Criteria.Where(c => c.Kind == "Turnout").Select(c => c.TargetId) ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray().AsReadOnly(),
        mast.HeadCount, mast.IsAdvance, relations.AsReadOnly(), issues.AsReadOnly())
    { SignalLogic = mast.SignalLogic, Attachment = mast.Attachment, IsVirtual = mast.IsVirtual, IsInternal = mast.IsInternal || mast.IsVirtual, GraphNodeId = mast.NodeId });
}
// Attaches each binding's system selection by looking it up with SignalNodeId.
return new(topology, result.Select(b => b with { SystemSelection = systems[b.SignalNodeId] }).ToArray().AsReadOnly());
}
}
