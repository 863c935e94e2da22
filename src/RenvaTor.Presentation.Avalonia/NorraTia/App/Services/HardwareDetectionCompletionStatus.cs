namespace NorraTia.App.Services;

/// <summary>How a hardware detection run ended.</summary>
public enum HardwareDetectionCompletionStatus
{
    Succeeded,
    Partial,
    Cancelled,
    Failed,
}
