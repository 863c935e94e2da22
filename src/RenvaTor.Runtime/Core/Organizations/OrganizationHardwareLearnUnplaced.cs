/*
 * Turns layout learn targets into the unplaced list: only targets not placed on a panel and with
 * an address above 0 are kept. Rows are ordered by kind (sensor, turnout, signal, then other),
 * then label ignoring case, then id, and capped at 500. A row is marked "learn" when any
 * materialization names its target id, otherwise "layout".
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>Projects layout hardware targets with a protocol address that are not placed
/// on a panel, marking those minted by learning as "learn" and the rest as "layout".</summary>
internal static class OrganizationHardwareLearnUnplaced
{
    internal static ImmutableArray<HardwareLearnUnplacedObject> Project(
        ImmutableArray<OrganizationHardwareLearnTarget> layoutTargets,
        ImmutableArray<HardwareLearnMaterialization> materializations)
    {
        // Enumerating a default ImmutableArray throws, so both inputs are normalized to empty
        // first.
        ImmutableArray<OrganizationHardwareLearnTarget> targets = layoutTargets.IsDefault
            ? ImmutableArray<OrganizationHardwareLearnTarget>.Empty
            : layoutTargets;
        ImmutableArray<HardwareLearnMaterialization> minted = materializations.IsDefault
            ? ImmutableArray<HardwareLearnMaterialization>.Empty
            : materializations;
        HashSet<Guid> learned = minted.Select(row => row.TargetEntityId).ToHashSet();
        // AsImmutableArray wraps the freshly built array without copying. Take(500) runs after
        // sorting, so the first 500 in this order survive.
        return ImmutableCollectionsMarshal.AsImmutableArray(targets
            .Where(row => !row.Placed)
            .Where(row => row.ProtocolAddress > 0)
            .OrderBy(row => KindOrder(row.Kind))
            .ThenBy(row => row.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.TargetId)
            .Take(500)
            .Select(row => new HardwareLearnUnplacedObject(
                row.TargetId,
                Kind(row.Kind),
                row.Label,
                row.CanonicalAddress,
                row.ProtocolAddress,
                row.ProtocolId,
                row.ConnectionId,
                row.ConnectionName,
                learned.Contains(row.TargetId) ? "learn" : "layout"))
            .ToArray());
    }

    /// <summary>
    /// A sensor "B" sorts before a turnout "A", because kind order is compared before the label.
    /// </summary>
    private static int KindOrder(HardwareLearnCandidateKind kind) => kind switch
    {
        HardwareLearnCandidateKind.Sensor => 0,
        HardwareLearnCandidateKind.Turnout => 1,
        HardwareLearnCandidateKind.Signal => 2,
        _ => 3,
    };

    /// <summary>
    /// Any kind other than the three listed is reported as "Accessory".
    /// </summary>
    private static string Kind(HardwareLearnCandidateKind kind) => kind switch
    {
        HardwareLearnCandidateKind.Sensor => "Sensor",
        HardwareLearnCandidateKind.Turnout => "Turnout",
        HardwareLearnCandidateKind.Signal => "Signal",
        _ => "Accessory",
    };
}
