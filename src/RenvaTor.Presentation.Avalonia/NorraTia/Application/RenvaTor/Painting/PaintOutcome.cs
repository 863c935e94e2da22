namespace NorraTia.Application.RenvaTor.Painting;

/// <summary>
/// What one brush click produced. A view renders <see cref="Reason"/> rather than
/// pattern-matching a concrete verdict.
/// </summary>
public sealed record PaintOutcome
{
    /// <summary>
    /// required makes every construction set Kind, the factories below included.
    /// </summary>
    public required PaintOutcomeKind Kind { get; init; }

    /// <summary>A short, user-facing reason.</summary>
    public string? Reason { get; init; }

    /// <summary>
    /// The offer the click acted on, when there was one; <c>null</c> otherwise.
    /// </summary>
    public PaintOffer? Offer { get; init; }

    /// <summary>
    /// Only Painted counts as applied. NothingToPaint, Refused and Failed all give false.
    /// </summary>
    public bool Applied => Kind == PaintOutcomeKind.Painted;

    /// <summary>
    /// A painted outcome carries no reason or offer, so both stay null.
    /// </summary>
    public static PaintOutcome Painted() => new() { Kind = PaintOutcomeKind.Painted };

    public static PaintOutcome NothingToPaint(string reason, PaintOffer? offer = null) => new()
    {
        Kind = PaintOutcomeKind.NothingToPaint,
        Reason = reason,
        Offer = offer,
    };

    public static PaintOutcome Refused(string reason, PaintOffer? offer = null) => new()
    {
        Kind = PaintOutcomeKind.Refused,
        Reason = reason,
        Offer = offer,
    };

    /// <summary>
    /// The click failed — distinct from a <see cref="Refused"/> outcome.
    /// </summary>
    public static PaintOutcome Failed(string reason, PaintOffer? offer = null) => new()
    {
        Kind = PaintOutcomeKind.Failed,
        Reason = reason,
        Offer = offer,
    };
}
