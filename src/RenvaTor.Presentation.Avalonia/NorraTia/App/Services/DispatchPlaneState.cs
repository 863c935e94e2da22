
/*
 * Keeps the latest dispatch-plane snapshot from a feed and merges its live facts onto a runtime
 * layout. DispatchPlaneFeedGate is the ordering filter. Callers pass each incoming snapshot to
 * TryAccept, and a snapshot replaces Current only if it is newer by (HostGeneration,
 * StateSequence). The freshness checks then compare the clock against that snapshot's deadline.
 * DispatchPlaneLayoutState.Overlay builds a new OpsLayoutState from a baseline and a snapshot
 * without mutating the baseline. It copies the baseline dictionaries it overwrites and passes some
 * others through by reference.
 */
namespace NorraTia.App.Services;

/// <summary>最小机车牌 demand（005 §四.2 / host 只读镜像）。</summary>
public sealed record DispatchTrainTag(
    string? TravelEnd = null, string? FrontEnd = null,
    string? Motion = null, string? Engines = null);

/// <summary>
/// 待操作外送 §五：主机 mutation 的客户端请求体；
/// UI 只能填请求，不能直接把道岔改成"已成功"。
/// </summary>
public sealed record DispatchSwitchRequest(
    Guid RequestId,
    string? NodeGuid,
    string? TargetPosition,
    string? State,
    string? RequestedByRole,
    string? RouteId,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// LAN fact delivery hardening：维护当前 device-local UI feed 的
/// (HostGeneration, StateSequence) 前沿。只接受更新快照；
/// 拒绝旧 GENERATION / 同代旧 sequence / gap 之后的旧 sequence — 不把
/// 倒序的事实当作本地状态。
/// LocalStudio 快照没有 sequence（Source=LocalStudio、StateSequence=0）。
/// </summary>
public sealed class DispatchPlaneFeedGate
{
    /// <summary>
    /// Stays null until the first snapshot is accepted, and only TryAccept sets it.
    /// </summary>
    public DispatchPlaneSnapshot? Current { get; private set; }
    public bool HasBoard => Current is not null;

    /// <summary>接受一个新快照；不更新则拒绝（保留旧快照）。</summary>
    public bool TryAccept(DispatchPlaneSnapshot incoming)
    {
        if (incoming is null) return false;
        var current = Current;
        // The first snapshot is accepted whatever its generation or sequence.
        if (current is null || IsNewer(current, incoming))
        {
            Current = incoming;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Both checks return false when there is no board. At exactly the deadline the board still
    /// counts as fresh, so IsFresh and IsStale never both hold.
    /// </summary>
    public bool IsFresh(DateTimeOffset now)
        => Current is not null && now <= Current.FreshnessDeadlineUtc;

    public bool IsStale(DateTimeOffset now)
        => Current is not null && now > Current.FreshnessDeadlineUtc;

    private static bool IsNewer(DispatchPlaneSnapshot current, DispatchPlaneSnapshot incoming)
    {
        // Generation outranks sequence. With current (2, 10), an incoming (3, 1) is accepted and
        // an incoming (1, 99) is rejected.
        if (incoming.HostGeneration != current.HostGeneration)
        {
            return incoming.HostGeneration > current.HostGeneration;
        }
        if (!HasMeaningfulSequence(incoming))
        {
            return true; // Snapshot without a sequence — accept as the new front.
        }
        // Within one generation the sequence must be strictly larger, so a resent (2, 10) over (2,
        // 10) is rejected.
        return incoming.StateSequence > current.StateSequence;
    }

    /// <summary>
    /// A snapshot counts as having no sequence only when its Source is not the enum's default value
    /// and its StateSequence is 0. Such snapshots skip the sequence comparison within a generation.
    /// </summary>
    private static bool HasMeaningfulSequence(DispatchPlaneSnapshot snapshot)
        => snapshot.Source == default(DispatchPlaneSourceKind)
        || snapshot.StateSequence != 0;
}

/// <summary>
/// AA 安全合流（005 §四.2.2）：把 DispatchPlaneSnapshot 的
/// 实时事实合成到运行态 OpsLayoutState 上（叠加，不替换纯运行态）。
///
/// 安全语义（DiscoveryOnly §4.b）：
/// - 占用：快照按区段覆盖占用二值；占用未知且未占用的区段移除。
/// - 机车牌：按车次覆盖，区域级 OccupyingTrain 为 display-scoped（§2.2.2）。
/// - 道岔位置：按控制元素 GUID；控制类型快照非空时取快照，否则保留底图。
/// - 信号机：按控制元素 GUID 覆盖 SignalAspects。
/// </summary>
public static class DispatchPlaneLayoutState
{
    public static OpsLayoutState Overlay(OpsLayoutState baseline, DispatchPlaneSnapshot board)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(board);

        // The returned layout drops the baseline's facts as well as the snapshot's.
        if (board.IsUnavailable)
        {
            // §四.F8 option（B）服务端归零：快照已过期/不新鲜或无法读到当前
            // BootId 下的真实板面 → 返回空布局，必须把占用清空（不保留上次局面）。
            return OpsLayoutState.Empty with { TrainTags = new Dictionary<Guid, OpsTrainTag>() };
        }

        // 道岔位置：快照 GUID 事实覆盖底图 GUID 位置（事实覆盖本地后台预览）；
        // 空 GUID 键或空位置 → 底图保留，不 mismatch/清空。
        var turnoutPositions = new Dictionary<Guid, string>(baseline.TurnoutPositions);
        // A null snapshot dictionary is treated as empty, so the baseline entries pass through
        // unchanged.
        foreach (var (turnoutId, position) in board.TurnoutPositions ?? new Dictionary<Guid, string>())
        {
            if (turnoutId != Guid.Empty && !string.IsNullOrWhiteSpace(position))
                turnoutPositions[turnoutId] = position;
        }

        // 信号机：按控制元素 GUID 覆盖 SignalAspects。
        var signalAspects = new Dictionary<Guid, string>(baseline.SignalAspects);
        foreach (var (signalId, aspect) in board.SignalAspects ?? new Dictionary<Guid, string>())
        {
            if (signalId != Guid.Empty && !string.IsNullOrWhiteSpace(aspect))
                signalAspects[signalId] = aspect;
        }

        // 占用：按区段覆盖为二值（不追加计数）；占用未知且未占用 → 移除该区段。
        // DiscoveryOnly §2.2.2：列车用 OccupyingTrainId 按车次追踪，
        // 区域级 OccupyingTrainName 仅供显示（§2.2.2）。
        var blockOccupancy = new Dictionary<Guid, bool>(baseline.BlockOccupancy);
        var trainTags = new Dictionary<Guid, OpsTrainTag>();
        var occupyingTrainDisplay = new Dictionary<Guid, (Guid BlockId, string Name)>();
        // Ordering by block GUID makes the result deterministic when one train id occupies several
        // blocks. The first block in order sets the display entry, but any later block with a
        // usable tag overwrites both the tag and the display entry, so the last tagged block wins.
        foreach (var (blockId, block) in (board.BlockStates ?? new Dictionary<Guid, DispatchBlockState>()).OrderBy(row => row.Key))
        {
            if (blockId == Guid.Empty || block is null) continue;
            // A block flagged unknown but reported occupied is still kept as occupied. Blocks
            // absent from the snapshot keep their baseline value.
            if (block.OccupancyUnknown && !block.IsOccupied)
            {
                blockOccupancy.Remove(blockId); // 占用未知 → 移除（不着色）。
                continue;
            }

            blockOccupancy[blockId] = block.IsOccupied;
            if (block.IsOccupied)
            {
                if (block.OccupyingTrainId is { } trainId && trainId != Guid.Empty)
                {
                    var knownTag = block.TrainTag is { } tag
                        ? new OpsTrainTag(
                            blockId,
                            tag.TravelEnd,
                            tag.FrontEnd,
                            tag.Motion,
                            tag.Engines)
                            .Known()
                        : null;
                    // A train whose tag is null or knows nothing gets no TrainTags entry, but its
                    // block is still recorded for the train list.
                    if (knownTag is not null && !knownTag.KnowsNothing())
                    {
                        trainTags[trainId] = knownTag;
                        occupyingTrainDisplay[trainId] = (blockId, block.OccupyingTrainName);
                    }
                    else if (!occupyingTrainDisplay.ContainsKey(trainId))
                    {
                        occupyingTrainDisplay[trainId] = (blockId, block.OccupyingTrainName);
                    }
                }
            }
        }

        // 列车清单：OccupyingTrainId 作列车键；底图已知列车更新所在区段；
        // 未知列车用 OccupyingTrainName，缺失时回退 TrainId 前 6 位（§2.2.2）。
        var trains = new List<OpsTrainState>();
        foreach (var known in baseline.Trains)
        {
            // Baseline trains not found in any occupied block keep their baseline BlockId.
            trains.Add(occupyingTrainDisplay.TryGetValue(known.TrainId, out var occupied)
                ? known with { BlockId = occupied.BlockId }
                : known);
        }
        // Adds snapshot trains missing from the baseline, with speed 0 and the status "Unknown". A
        // train seen only in unoccupied blocks never reaches this list.
        foreach (var unknown in occupyingTrainDisplay.Where(row => baseline.Trains.All(known => known.TrainId != row.Key)))
        {
            var (trainId, occupied) = unknown;
            // For example, an id beginning 1a2b3c4d with a blank name gets the name "1a2b3c".
            var fallbackName = string.IsNullOrWhiteSpace(occupied.Name) ? trainId.ToString("N")[..6] : occupied.Name;
            trains.Add(new OpsTrainState(trainId, fallbackName, 0, "Unknown", occupied.BlockId));
        }

        // 道岔控制类型：快照非空时取快照，否则回退底图（避免"全部变成未知"）。
        var controlTypes = board.TurnoutControlTypes is { Count: > 0 } ? (IReadOnlyDictionary<Guid, string>)new Dictionary<Guid, string>(board.TurnoutControlTypes) : baseline.TurnoutControlTypes;

        // Control types are copied from the snapshot only when it has entries; otherwise the
        // baseline dictionary is shared by reference. SensorStates keeps only snapshot sensors
        // marked Known and drops baseline sensor states. TurnoutNames and BlockExits are passed
        // through from the baseline by reference.
        return new OpsLayoutState(turnoutPositions, blockOccupancy, signalAspects, trains, controlTypes)
        {
            // 名称完全保留底图（事实不改名 — IncomingNames 规则）
            TurnoutNames = baseline.TurnoutNames,
            // SensorStates：仅取快照中已知传感器的 Active 状态。
            SensorStates = new Dictionary<Guid, bool>(
                (board.SensorStates ?? new Dictionary<Guid, DispatchSensorState>())
                .Where(row => row.Key != Guid.Empty && row.Value is not null && row.Value.Known)
                .ToDictionary(row => row.Key, row => row.Value.Active)),
            // 区段相接连接：保留底图。
            BlockExits = baseline.BlockExits,
            // Runtime Plane 机车牌（005 §四.2）：按车次取快照机车牌
            TrainTags = trainTags
        };
    }
}
