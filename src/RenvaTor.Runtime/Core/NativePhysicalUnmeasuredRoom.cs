namespace RenvaTor.Runtime.Core;
/// <summary>
/// Unmeasured room evidence: the declared marker (by index, if known), the signed room at that
/// transition, and the transition offset.
/// </summary>
/// <param name="MarkerIndex">Which declared marker this room evidence belongs to, if known.</param>
/// <param name="RoomMm">The signed room value at that transition.</param>
/// <param name="AtTransitionMm">The transition offset in millimetres.</param>
internal sealed record NativePhysicalUnmeasuredRoom(
    int? MarkerIndex,
    double RoomMm,
    double AtTransitionMm);
