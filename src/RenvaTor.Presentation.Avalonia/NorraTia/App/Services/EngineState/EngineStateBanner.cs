/*
 * Describes one status banner as a kind, an optional message and an optional reason token, with
 * None as the shared empty banner; IsClear treats None and Ready alike, and Severity maps each
 * kind to a display level.
 */
namespace NorraTia.App.Services.EngineState;

public sealed record EngineStateBanner(
    EngineStateBannerKind Kind,
    string? Message,
    string? ReasonToken = null)
{
    public static readonly EngineStateBanner None = new(
        EngineStateBannerKind.None,
        null);

    public bool IsClear => Kind is EngineStateBannerKind.None
        or EngineStateBannerKind.Ready;

    public EngineStateBannerSeverity Severity => Kind switch
    {
        EngineStateBannerKind.Progress => EngineStateBannerSeverity.Progress,
        EngineStateBannerKind.ActionNeeded
            or EngineStateBannerKind.Unavailable
            => EngineStateBannerSeverity.Attention,
        EngineStateBannerKind.Refusal => EngineStateBannerSeverity.Alarm,
        _ => EngineStateBannerSeverity.None
    };
}
