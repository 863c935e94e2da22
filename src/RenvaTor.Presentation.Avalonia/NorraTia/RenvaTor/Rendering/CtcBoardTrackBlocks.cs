using NorraTia.Domain.RenvaTor.CellConnections;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>좌표-블록 맵 기반 블록 배정.
///
/// 단일 알고리즘으로 "마커 → 인접 트랙 셀 BFS 전파"합니다.
/// 트랙 셀의 블록은 이 클래스가 계산한 블록 붙임(attachment)으로 결정됩니다.
///
/// <para><b>알고리즘</b></para>
/// <list type="number">
/// <item><description>트랙 셀 BFS: 마커가 부과한 블록 셀에서 출발해, 두 셀이 서로를 향한
///   방향을 모두 선언한 경우에만 간선을 건너 전파. 진출·유입 양쪽이 선언돼 있어야 트랙이
///   이어진다 — 허공을 향한 연결은 막다른 셀이 된다.</description></item>
/// <item><description>마커 seed 셀: 마커 footprint(SpanWidth×SpanHeight)와 같은
///   범위의 트랙 셀(없으면 인접 트랙으로 폴백).</description></item>
/// </list>
/// </summary>
public static class CtcBoardTrackBlocks
{
    /// <summary>트랙 셀의 블록 붙임(셀 id → 마커 노드 id — 색은 노드에서 나온다).</summary>
    public static IReadOnlyDictionary<Guid, Guid> Assign(
        IReadOnlyList<CtcBoardCell> cells)
    {
        // Returns an empty map when no cell is a block marker, since nothing seeds the search.
        ArgumentNullException.ThrowIfNull(cells);

        // Holds plain track cells without a node id and BlockTrack cells with one; every other
        // cell is neither a seed nor a path. On a duplicate position the first cell in list order
        // wins.
        var track = new Dictionary<(int, int), CtcBoardCell>();
        foreach (CtcBoardCell cell in cells)
        {
            if (cell.Kind != CtcBoardCellKind.Track ||
                cell.GraphNodeId is not null)
            {
                if (cell.Kind != CtcBoardCellKind.BlockTrack)
                {
                    continue;
                }
                if (cell.GraphNodeId is null)
                {
                    continue;
                }
            }
            track.TryAdd((cell.Col, cell.Row), cell);
        }

        var attachment = new Dictionary<Guid, Guid>(); // 셀 id → 블록 노드 id
        var frontier = new Queue<CtcBoardCell>();

        // ① seed: 블록 트랙 셀(마커)은 먼저 자기 노드에 붙인다.
        foreach (CtcBoardCell seed in track.Values
            .Where(c => c.Kind == CtcBoardCellKind.BlockTrack)
            .OrderBy(c => c.Row)
            .ThenBy(c => c.Col)
            .ThenBy(c => c.CellId))
        {
            // Markers on the track go first, so a footprint seed from step two cannot take their
            // cell for another node.
            attachment[seed.CellId] = seed.GraphNodeId!.Value;
            frontier.Enqueue(seed);
        }

        // ② marker footprint → 겹쳐진 트랙 셀도 seed로.
        foreach (CtcBoardCell marker in cells
            .Where(c => c.GraphNodeId is not null)
            .OrderBy(c => c.Row)
            .ThenBy(c => c.Col)
            .ThenBy(c => c.CellId))
        {
            foreach (CtcBoardCell seed in SeedsOf(marker, track))
            {
                // TryAdd keeps the first block in row, column, id order when footprints overlap,
                // so the result does not depend on list order.
                if (attachment.TryAdd(seed.CellId, marker.GraphNodeId!.Value))
                {
                    frontier.Enqueue(seed);
                }
            }
        }

        // ③ BFS — 양쪽에서 선언된 연결만 따라 전파한다.
        while (frontier.Count > 0)
        {
            CtcBoardCell current = frontier.Dequeue();
            // Every queued cell was added to attachment before being queued, so this lookup always
            // finds it.
            Guid blockId = attachment[current.CellId];
            foreach (CellDirection dir in current.Connections)
            {
                (int dCol, int dRow) = ConnectionTable.DirectionOffset(dir);
                if (!track.TryGetValue(
                        (current.Col + dCol, current.Row + dRow), out var neighbor))
                {
                    continue;
                }
                // 양측 모두 이 방향을 선언해야 이어진다 — 이쪽이 `dir`로 나가 있다면
                // 건너편도 `opposite`로 들어와 있어야 한다.
                if (!neighbor.Connections.Contains(
                        ConnectionTable.Opposite(dir)))
                {
                    continue;
                }
                // Breadth-first order with first-wins TryAdd gives each cell to the marker with
                // the fewest connection steps; a tie goes to the one queued first.
                if (attachment.TryAdd(neighbor.CellId, blockId))
                {
                    frontier.Enqueue(neighbor);
                }
            }
        }

        return attachment;
    }

    private static IEnumerable<CtcBoardCell> SeedsOf(
        CtcBoardCell marker,
        IReadOnlyDictionary<(int, int), CtcBoardCell> track)
    {
        // A span of zero or less still counts as one cell.
        int width = Math.Max(1, marker.SpanWidth);
        int height = Math.Max(1, marker.SpanHeight);

        // For example, row 5 from column 3 over 2 columns checks (3,5) and (4,5) and keeps only
        // those that are track.
        List<CtcBoardCell> overLocal(int row, int fromCol, int cols) =>
            Enumerable.Range(fromCol, cols)
                .Select(col => track.TryGetValue((col, row), out CtcBoardCell cell)
                    ? cell
                    : null)
                .OfType<CtcBoardCell>()
                .ToList();

        List<CtcBoardCell> overLane(int col, int fromRow, int rows) =>
            Enumerable.Range(fromRow, rows)
                .Select(row => track.TryGetValue((col, row), out CtcBoardCell cell)
                    ? cell
                    : null)
                .OfType<CtcBoardCell>()
                .ToList();

        IEnumerable<CtcBoardCell> local(int row) => overLocal(row, marker.Col, width);

        // Track cells under the footprint win over any neighbouring cell.
        List<CtcBoardCell> matches = Enumerable.Range(marker.Row, height)
            .SelectMany(local)
            .ToList();
        // When both sides hold as many cells, the first wins: the left or the lower side. When
        // both are empty the marker seeds nothing.
        if (matches.Count > 0)
        {
            return matches;
        }

        // 트랙 위에 있지 않은 마커는 인접한 변 중 트랙 셀이 가장 많은 쪽에 붙인다.
        // 세로로 긴 마커는 옆면에서, 그 밖에는 아래·위에서 찾는다.
        return height > width
            ? new[] { overLane(marker.Col - 1, marker.Row, height),
                      overLane(marker.Col + width, marker.Row, height) }
                .OrderByDescending(c => c.Count).First()
            : new[] { overLocal(marker.Row + height, marker.Col, width),
                      overLocal(marker.Row - 1, marker.Col, width) }
                .OrderByDescending(c => c.Count).First();
    }
}
