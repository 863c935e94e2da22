namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// Derived mark-side flags for a tag's plus and minus marks.
/// </summary>
public readonly record struct TrainTagMarkEnds(bool Plus, bool Minus)
{
    public static TrainTagMarkEnds None => default;

    /// <summary>
    /// Ranges 0..2. None has both flags false and counts 0.
    /// </summary>
    public int Count => (Plus ? 1 : 0) + (Minus ? 1 : 0);
}
