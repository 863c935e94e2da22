/*
 * Two banner enums, kind and severity; each defaults to its first member, None.
 */
namespace NorraTia.App.Services.EngineState;

public enum EngineStateBannerKind
{
    None,
    Ready,
    Mounted,
    Progress,
    ActionNeeded,
    Refusal,
    Unavailable,
}

public enum EngineStateBannerSeverity
{
    None,
    Progress,
    Attention,
    Alarm,
}
