namespace RenvaTor.Runtime.Core;

/// <summary>
/// Runtime-owned random source. The seed is non-deterministic by default but can be injected for tests and replay.
/// </summary>
internal partial interface INativeAutomationRandomSource
{
    double NextDouble();
}

internal interface INativeAutomationCounterBasedRandomSource
{
    double DrawAt(long ordinal);
}

/// <summary>
/// Random source that provides both the stateful <see cref="INativeAutomationRandomSource.NextDouble"/>
/// contract and counter-based draws at an explicit ordinal. Counter-based draws allow resumable
/// invocations to replay a specific draw ordinal without consuming the stateful stream, making
/// cross-host resume deterministic when the host honours the persisted ordinal.
/// </summary>
/// <remarks>
/// For <see cref="NativeAutomationSeededSplitMix64Random"/>, <see cref="NextDouble"/> internally
/// advances a per-instance counter starting at <c>1</c> on the first call (<c>++counter</c>), so
/// the first stateful draw uses counter / ordinal <c>1</c>. Callers that resume from a persisted
/// ordinal pin should align that ordinal semantically to the value their active random source
/// exposes at a given resume point rather than blindly reading or writing the same raw integer
/// across different source types (for example across hosts that use a different implementation via
/// <see cref="INativeAutomationRandomSource"/> only).
/// </remarks>
internal interface INativeAutomationResumableRandomSource : INativeAutomationRandomSource, INativeAutomationCounterBasedRandomSource;

internal sealed class NativeAutomationRandomSource(int? seed = null) : INativeAutomationRandomSource
{
    /// <summary>
    /// A given seed repeats its sequence; without one the process-wide shared generator is used.
    /// </summary>
    private readonly Random random = seed is { } value ? new Random(value) : Random.Shared;

    public double NextDouble() => random.NextDouble();

    public long Next(long minimum, long maximum) => random.NextInt64(minimum, checked(maximum + 1));
}

internal sealed class NativeAutomationSeededSplitMix64Random(ulong seed) : INativeAutomationResumableRandomSource
{
    private readonly ulong baseSeed = seed;
    private long counter;

    /// <summary>
    /// Pre-increment makes the first stateful draw use ordinal 1, the same value DrawAt(1) returns.
    /// </summary>
    public double NextDouble() => DrawAt(++counter);

    /// <summary>
    /// Scales the next stateful draw onto the inclusive range, so it consumes one ordinal like NextDouble.
    /// </summary>
    public long Next(long minimum, long maximum) =>
        Math.Min(maximum, minimum + (long)(NextDouble() * ((double)maximum - minimum + 1)));

    public double DrawAt(long ordinal)
    {
        if (ordinal <= 0)
            throw new ArgumentOutOfRangeException(nameof(ordinal));
        // The draw depends only on the seed and the ordinal, so the same pair always yields the
        // same value. Ordinals start at 1; zero or negative throws.
        var value = Mix64(unchecked(baseSeed + (ulong)ordinal * 0x9E3779B97F4A7C15UL));
        // The top 53 bits become a double in [0, 1); 9007199254740992 is 2^53, so every result is
        // a multiple of 2^-53 and never reaches 1.
        return (value >> 11) * (1.0d / 9007199254740992.0d);
    }

    private static ulong Mix64(ulong value)
    {
        value = unchecked((value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL);
        value = unchecked((value ^ (value >> 27)) * 0x94D049BB133111EBUL);
        return value ^ (value >> 31);
    }
}
