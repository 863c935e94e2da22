namespace NorraTia.App.Services;

/// <summary>Why a hardware detection run failed; None when it did not.</summary>
public enum HardwareDetectionFailureReason
{
    None,
    EngineUnavailable,
    UnsupportedEngine,
    EngineRefused,
    AuthenticationRequired,
    AccessDenied,
    OperatingSessionActive,
    DetectorUnavailable,
    TransportFailure,
    InvalidResponse,
    TimedOut,
}
