namespace RenvaTor.Runtime.Core;
/// <summary>
/// Room at one declared marker: the marker index with its signed head offset and anchor offset.
/// </summary>
/// <param name="MarkerIndex">Which declared marker this room belongs to.</param>
/// <param name="HeadOffsetMm">Signed head offset in millimetres.</param>
/// <param name="AnchorOffsetMm">Anchor offset in millimetres.</param>
internal sealed record NativePhysicalMarkerRoom(
    int MarkerIndex,
    double HeadOffsetMm,
    double AnchorOffsetMm);
