/*
 * Any mode other than Edit counts as running and draws the grid at a fixed 0.15 opacity; Edit
 * keeps the caller's opacity.
 */
using NorraTia.Application.RenvaTor.CellRendering;

namespace NorraTia.RenvaTor.Rendering;

public static class BoardGridPalette
{
    public const float RunningOpacity = 0.15f;

    public static bool IsRunning(SwitchboardDisplayMode mode) => mode != SwitchboardDisplayMode.Edit;

    public static float OpacityFor(SwitchboardDisplayMode mode, float editOpacity) =>
        IsRunning(mode) ? RunningOpacity : editOpacity;
}
