/*
 * Names drive-safety verdicts; an unset value defaults to None, the first member.
 */
namespace NorraTia.App.Services;

public enum DriveSafetyVerdictKind
{
    None,
    EmergencyStopNotConfirmed,
    ThrottleNotActuated,
    ThrottleModifiedBySafetyRule,
    LayoutHostSafetyStop,
}
