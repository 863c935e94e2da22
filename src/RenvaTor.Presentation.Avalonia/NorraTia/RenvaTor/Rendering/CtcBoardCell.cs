using System;
using System.Collections.Generic;
using NorraTia.Domain.RenvaTor.CellConnections;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// One laid-out cell of the dispatcher board: a grid span anchored at
/// (Col, Row), its kind, the connections derived for it, and — where it
/// must read live state — the model graph node id.
/// </summary>
public sealed record CtcBoardCell(
    Guid CellId,
    int Col,
    int Row,
    int SpanWidth,
    int SpanHeight,
    CtcBoardCellKind Kind,
    Guid? GraphNodeId,
    IReadOnlyList<CellDirection> Connections);
