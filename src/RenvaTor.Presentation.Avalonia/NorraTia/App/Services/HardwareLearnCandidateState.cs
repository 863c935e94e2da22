namespace NorraTia.App.Services;

/// <summary>The review state of one learned hardware candidate.</summary>
public enum HardwareLearnCandidateState
{
    Pending,
    Accepted,
    Rejected,
    Stale,
}
