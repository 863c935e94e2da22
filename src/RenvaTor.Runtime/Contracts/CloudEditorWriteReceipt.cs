using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts
{
    /// <summary>
    /// Operator-facing receipt for a cloud derive/patch/repaint cycle. The cell is the
    /// receipt target (a Panel cell for create, a blackbox cell for edit).
    /// </summary>
    public sealed record CloudEditorWriteReceipt(
        bool Acknowledged,
        Guid CellId,
        Guid PanelId,
        Guid AnchorCellId,
        bool DeriveSucceeded,
        int NodeCount,
        int EdgeCount,
        int CellsPatched,
        string OperatorMessage)
    {
        /// <summary>
        /// Coverage blocks this write introduced. Empty when none.
        /// </summary>
        public ImmutableArray<string> AddedCoverageBlocks { get; init; } = ImmutableArray<string>.Empty;

        /// <summary>
        /// Coverage notice for the written element; <c>null</c> when the notice does not apply.
        /// </summary>
        public string? CoverageNotice { get; init; }
    }
}
