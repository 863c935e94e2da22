namespace NorraTia.RenvaTor.Rendering;

/// <summary>기계의 분기기 — 보드 좌표와 3방향 여부.</summary>
public sealed record UsCtcMachineTurnout(Guid NodeId, int Col, int Row, bool ThreeWay = false);

/// <summary>기계의 신호기 — 보드 열 위치.</summary>
public sealed record UsCtcMachineSignal(Guid NodeId, int Col);

/// <summary>기계의 진로 — 진입·진출 신호기, 분기기 설정, 경로 블록 수.</summary>
public sealed record UsCtcMachineRoute(
    Guid RouteId,
    Guid EntranceSignalNodeId,
    Guid? ExitSignalNodeId,
    IReadOnlyDictionary<string, string> TurnoutSettings,
    int? PathBlockCount);

/// <summary>기계의 제어점 — 이름과 진로 목록.</summary>
public sealed record UsCtcMachineControlPoint(
    Guid Id,
    string Name,
    IReadOnlyList<UsCtcMachineRoute> Routes);
