
/*
 * Turns a signal head's board and head numbers into a pair of consecutive output addresses, picks
 * a lamp color with a blink cycle for an evaluated indication, and encodes that appearance as an
 * output command. Encode only works on a binding whose base address came from HeadBaseAddress.
 */
namespace RenvaTor.Runtime.Core;

internal static class NativeSignalEncoder
{
    internal static int? HeadBaseAddress(int board, int head)
    {
        if (board < 1 || board > 36 || head < 1 || head > 32)
        {
            return null;
        }

        // Each board spans 64 addresses and each head two, starting at 257; board 2, head 3 gives
        // 257 + 64 + 4 = 325.
        var address = 257 + ((board - 1) * 64) + ((head - 1) * 2);
        // The head also uses address + 1, so that address must not pass 2048: board 28, head 32
        // gives 2047 and is kept, while board 29, head 1 gives 2049 and returns null.
        return address + 1 > 2048 ? null : address;
    }

    internal static NativeSignalAppearance Appearance(SignalIndication indication, long tickSequence)
    {
        if (indication.IsDark)
        {
            return new("None", false, true, false);
        }

        string color = indication.Result.AspectName.Contains("Lunar", StringComparison.OrdinalIgnoreCase)
            || indication.Result.AspectCode.Equals("L", StringComparison.OrdinalIgnoreCase)
            || (indication.Result.AspectCode.Equals("W", StringComparison.OrdinalIgnoreCase)
                && indication.Result.AspectName.Equals("White", StringComparison.OrdinalIgnoreCase))
            ? "Lunar"
            : indication.CoarseAspect switch
            {
                SignalCoarseAspect.Clear or SignalCoarseAspect.LimitedClear => "Green",
                SignalCoarseAspect.Approach or SignalCoarseAspect.AdvanceApproach
                    or SignalCoarseAspect.ApproachMedium or SignalCoarseAspect.ApproachLimited => "Yellow",
                _ => "Red",
            };

        // A flashing head goes dark on ticks whose sequence ends in 5 through 9, giving a ten-tick
        // blink.
        return indication.IsFlashing && tickSequence % 10 >= 5
            ? new("None", false, true, false)
            : new(color, indication.IsFlashing, false, false);
    }

    internal static NativeSignalOutputCommand? Encode(
        NativeSignalHeadBinding head,
        NativeSignalAppearance appearance)
    {
        if (head.Reason is not null || head.ConnectionId is not { } connectionId || head.HeadBaseAddress is not { } address)
        {
            return null;
        }

        // Held and dark are checked before color; any color other than Green or Yellow, Lunar
        // included, drives the base address with the first flag set.
        return appearance.Held
            ? new(connectionId, address, true, true)
            : appearance.Dark ? new(connectionId, address + 1, false, false) : appearance.Color switch
            {
                "Green" => new(connectionId, address, false, false),
                "Yellow" => new(connectionId, address + 1, true, false),
                _ => new(connectionId, address, true, appearance.IsSteadyDanger),
            };
    }
}
