using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Domain.RenvaTor.Coupling;

/// <summary>
/// Result of evaluating whether two co-located trains — or a donor set pair — can be coupled (RenvaTor-2 §6, §7.1).
/// </summary>
public sealed class CoupleEligibilityResult
{
    public required CoupleEligibilityStatus Status { get; init; }

    /// <summary>
    /// Defaults to an empty list, so blocked and failure results never have a null Warnings.
    /// </summary>
    public IReadOnlyList<CoupleWarning> Warnings { get; init; } = Array.Empty<CoupleWarning>();

    public bool IsCompatible => Status == CoupleEligibilityStatus.Compatible;

    /// <summary>
    /// A blocked result built here has no warnings; only the permanent-EOT block keeps the warnings
    /// it collected.
    /// </summary>
    public static CoupleEligibilityResult Blocked(CoupleEligibilityStatus status) => new() { Status = status };

    /// <summary>
    /// Store-read / environment failure: the domain cannot safely decide, so the command fails closed as
    /// an infrastructure fault (<see cref="CoupleEligibilityStatus.SessionUnavailable"/>) rather than a
    /// coupling decision. Carries no warnings.
    /// </summary>
    public static CoupleEligibilityResult Failure(string reason) =>
        new() { Status = CoupleEligibilityStatus.SessionUnavailable };

    public static CoupleEligibilityResult Compatible(IReadOnlyList<CoupleWarning> warnings) =>
        new() { Status = CoupleEligibilityStatus.Compatible, Warnings = warnings };
}

public sealed record CoupleWarning(CoupleWarningCode Code, string Message);
