// TEMPORARY (helper on issue 8): stand-ins for types that 005/002 will bring; removed before handing back.
using System.Collections.Immutable;
namespace RenvaTor.Runtime.Contracts {
public sealed class HardwareLearnStoreResult {}
public sealed record TrainPlacementRequest(Guid LayoutId, Guid BlockNodeId)
{
    public Guid? TrainId { get; init; }
    public bool FacingTowardBlockEnd { get; init; }
    public Guid? FacingEdgeId { get; init; }
    public bool ReleasePreviousBlocks { get; init; }
}
public sealed record TrainPlacementResult(bool Success, TrainPlacementBoardSnapshot? Board, string? ErrorMessage);
public sealed record BlockStopGeometryResult(bool Success, UserAccountSnapshot Account, OrganizationFilesSnapshot Files, BlockStopGeometrySnapshot? Geometry, string? ErrorMessage = null);
public sealed class HardwareLearnRosterItem {}
public sealed class TrainPlacementBoardSnapshot {}
public sealed record HardwareLearnUnplacedResult(bool Success, ImmutableArray<HardwareLearnUnplacedObject> Objects, string? ErrorMessage);
public sealed class HardwareLearnUnplacedObject {}
public sealed record HardwareLearnRosterResult(bool Success, ImmutableArray<HardwareLearnRosterItem> Roster, string? ErrorMessage);
public sealed class DemoRailroadResult {}
}
namespace NorraTia.RenvaTor.Contracts
{
    public static class EngineStateProjectionContract
    {
        public static readonly System.Text.Json.JsonSerializerOptions JsonSerializerOptions = new();
        public static bool IsEngineStateKind(string kind) => true;
    }
}
