using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using NorraTia.Application.RenvaTor.CellRendering;

namespace NorraTia.App.Services;

/// <summary>
/// Reads the authority's per-block exit posture into the shape the painter
/// paints from, and maps a posture to the indication it is shown with.
/// </summary>
public static class BoardBlockExits
{
    /// <summary>
    /// No mirrored cells at all.
    /// </summary>
    private static readonly IReadOnlySet<Guid> NoCells = ImmutableHashSet<Guid>.Empty;

    public static IReadOnlyDictionary<Guid, CtcBlockExit> From(
        ImmutableArray<BlockExitObservation> rows)
    {
        // A default array is treated as empty, so ToDictionary is never run over an uninitialised
        // array.
        return (rows.IsDefault ? ImmutableArray<BlockExitObservation>.Empty : rows)
            .Where(row => row is not null && row.BlockId != Guid.Empty)
            .GroupBy(row => row.BlockId)
            .ToDictionary(
                group => group.Key,
                group => Of(group.First()));
    }

    /// <summary>
    /// One snapshot row's two ends and the cells it runs mirrored.
    /// </summary>
    public static CtcBlockExit Of(BlockExitObservation row)
    {
        // An empty or default list shares one immutable empty set instead of allocating a new one.
        var mirrored = !row.MirroredCellIds.IsDefaultOrEmpty
            ? row.MirroredCellIds.ToHashSet()
            : NoCells;

        return new CtcBlockExit(row.End1, row.End2, mirrored);
    }

    /// <summary>
    /// The indication one exit verdict is shown with; <c>null</c> for a
    /// posture this display does not recognise.
    /// </summary>
    public static BlockEndIndication? Indication(string verdict)
        => verdict switch
        {
            "uncontrolled" => BlockEndIndication.Uncontrolled,
            "stop" => BlockEndIndication.Stop,
            "approach" => BlockEndIndication.Approach,
            "clear" => BlockEndIndication.Clear,
            _ => null,
        };

    /// <summary>
    /// One block's two ends as the two indications, for the painter's cells of
    /// that block. (<c>null</c>, <c>null</c>) where no snapshot has arrived or
    /// a verdict is unrecognised.
    /// </summary>
    public static (BlockEndIndication? End1, BlockEndIndication? End2) For(
        IReadOnlyDictionary<Guid, CtcBlockExit> exits,
        Guid blockId,
        Guid cellId)
    {
        // A block with no snapshot row gives two nulls, which show no end indication.
        if (!exits.TryGetValue(blockId, out var exit))
        {
            return (null, null);
        }

        var (end1, end2) = exit.ForCell(cellId);
        // Verdicts are matched exactly and case-sensitively, so "Stop" gives null and is not
        // shown.
        return (Indication(end1), Indication(end2));
    }
}
