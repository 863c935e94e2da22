using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using NorraTia.RenvaTor.Rendering;
using NorraTia.App.TrackEditor.Model;
using SwitchboardBand = NorraTia.Domain.Enums.RenvaTor.SwitchboardBand;

namespace NorraTia.App.Services;

/// <summary>The signal key a cell offers the signal graph. A block-end cell
/// names its block end in its config as blockId:end:kind; rows the poll
/// supplies name the same end, so the two are joined here.</summary>
public static class BoardSignalKeys
{
    // A cell's end, read out of its own config.
    public static (Guid BlockId, string End, string Kind)? CellSlot(string? configJson)
    {
        // A cell with no block-end slot in its config gets no slot, and KeyOf falls back to its
        // graph node.
        var blockEnd = VirtualSignalCellConfig.ReadBlockEndSlot(configJson);
        if (blockEnd is null)
        {
            return null;
        }
        // Exactly three parts are required, so a malformed or extra-colon value is rejected rather
        // than guessed at.
        var parts = blockEnd.Split(':', StringSplitOptions.None);
        // An empty block id is refused, as every signal cell's own node is already a bare zero and
        // would collide.
        return parts.Length != 3
            || !Guid.TryParse(parts[0], out var blockId)
            || blockId == Guid.Empty
            || !BlockEndLockProtocol.ValidEnd(parts[1])
            || !BlockEndLockProtocol.ValidKind(parts[2])
            ? null
            : (blockId, parts[1], parts[2]);
    }

    // A poll row's end, from the block marker cell, end and role the row carries.
    public static (Guid BlockId, string End, string Kind)? RowSlot(SignalAttachmentObservation? attachment) =>
        attachment is { BlockMarkerCellId: { } blockId, BlockEnd: { } end, Role: { } kind }
            && BlockEndLockProtocol.ValidEnd(end)
            && BlockEndLockProtocol.ValidKind(kind)
            ? (blockId, end, kind)
            : null;

    // Each block end the rows name, mapped to its row's id. A slot that two
    // different ids claim is dropped rather than picked.
    public static IReadOnlyDictionary<(Guid BlockId, string End, string Kind), Guid> Slots(
        IEnumerable<(Guid SignalId, SignalAttachmentObservation Attachment)> rows) =>
        rows.Select(row => (Slot: BoardSignalKeys.RowSlot(row.Attachment), row.SignalId))
        .Where(row => row.Slot is not null)
        .GroupBy(row => row.Slot!.Value)
        .Where(group => group.Select(row => row.SignalId).Distinct().Count() == 1)
        .ToDictionary(group => group.Key, group => group.First().SignalId);

    // Each cell the rows name, mapped to the id of the row that names it. A cell
    // that two different ids claim is dropped rather than picked.
    public static IReadOnlyDictionary<Guid, Guid> Cells(
        IEnumerable<(Guid BlockId, ImmutableArray<Guid> CellIds)> rows) =>
        rows.SelectMany(row => (row.CellIds.IsDefault ? ImmutableArray<Guid>.Empty : row.CellIds)
            .Select(cell => (Cell: cell, Owner: row.BlockId)))
        .GroupBy(entry => entry.Cell)
        .Where(group => group.Select(entry => entry.Owner).Distinct().Count() == 1)
        .ToDictionary(group => group.Key, group => group.First().Owner);

    // The key a cell offers the signal graph: its owning node, except that a
    // signal cell offers the id its cell is charted under, or else the block end
    // its config names, because its own controller node is a bare zero that
    // every block shares.
    public static Guid? KeyOf(
        in EditorCell cell,
        IReadOnlyDictionary<Guid, Guid> cells,
        IReadOnlyDictionary<(Guid BlockId, string End, string Kind), Guid> slots) =>
        cell.Band != SwitchboardBand.Signal
            ? cell.GraphNodeId
            : cells.TryGetValue(cell.CellId, out var charted)
                ? charted
                : (BoardSignalKeys.CellSlot(cell.ConfigJson) is { } slot && slots.TryGetValue(slot, out var blockEnd)
                    ? blockEnd
                    : cell.GraphNodeId);
}
