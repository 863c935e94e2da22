namespace RenvaTor.Runtime.Core;

/// <summary>
/// Tracks one motion observation across the reads that can still land on it. The stack keeps
/// the values commanded since the last landed one, and a value read back erases those it passes.
/// </summary>
internal sealed class LocoNetCommandedMotion(LocoNetMotionObservation? seen)
{
    // -1 cannot echo: the whole slot grid is 0..127, so the sentinel speaks every 0/1 stop.
    private const int AnyStop = -1;
    /// <summary>
    /// Caps owed writes at 16; the oldest is dropped first, so a long run of unanswered writes
    /// cannot grow the list.
    /// </summary>
    private const int MaximumUnseen = 16;

    private readonly Field speed = new(seen?.Speed128);
    private readonly Field direction = new(seen is null ? null : seen.Forward ? 1 : 0);

    internal void Wrote(LocoNetMotionObservation motion)
    {
        speed.Write(motion.Speed128);
        direction.Write(motion.Forward ? 1 : 0);
    }

    internal void StoppedEverything() => speed.Write(AnyStop);

    internal bool Explains(int? speed128, bool? forward) =>
        (speed128 is not { } value || speed.Sees(value))
        & (forward is not { } ahead || direction.Sees(ahead ? 1 : 0));

    /// <summary>
    /// Speeds 0 and 1 are both stops, so a stop-everything command explains either.
    /// </summary>
    internal bool StopOfEverythingExplains(int? speed128) =>
        speed128 is <= 1 && speed.Holds(AnyStop);

    private sealed class Field(int? seen)
    {
        private int? landed = seen;
        private readonly List<int> unseen = [];

        // Repeats of the value on the wire answer nothing new, so they leave the stack alone.
        internal void Write(int value)
        {
            // Compares against the newest owed value, or the landed one when nothing is owed.
            if (unseen.Count == 0 ? landed == value : unseen[^1] == value)
            {
                return;
            }

            if (unseen.Count == MaximumUnseen)
            {
                unseen.RemoveAt(0);
            }

            unseen.Add(value);
        }

        // A read that lands on something still owed consumes that entry and every entry
        // written before it. With nothing owed and nothing landed, the first read is landed.
        internal bool Sees(int value)
        {
            for (var index = 0; index < unseen.Count; index++)
            {
                if (Matches(unseen[index], value))
                {
                    landed = unseen[index];
                    unseen.RemoveRange(0, index + 1);
                    return true;
                }
            }

            // Only with nothing landed and nothing owed is an unknown read adopted as landed.
            if (landed is null && unseen.Count == 0)
            {
                landed = value;
                return true;
            }

            // A read matching no owed write is explained only if it equals the landed value; a
            // mismatch means another throttle changed it.
            if (landed is { } entry)
            {
                return Matches(entry, value);
            }

            // Unreachable in practice with owed writes present and nothing landed: any read is
            // then accepted.
            return true;
        }

        internal bool Holds(int entry) => unseen.Count == 0
            ? landed == entry
            : unseen.Contains(entry) || landed == entry;

        private static bool Matches(int entry, int value) =>
            entry == AnyStop ? value <= 1 : entry == value;
    }
}
