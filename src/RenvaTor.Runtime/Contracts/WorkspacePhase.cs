namespace RenvaTor.Runtime.Contracts;

/// <summary>Where the runtime's workspace stands; each phase but Ready carries its own reason.</summary>
public enum WorkspacePhase
{
    Unobserved,
    Ready,
    Changing,
    Unavailable,
    Stopping,
}

/// <summary>Whether the workspace knows a signed-in operator.</summary>
public enum WorkspaceAuthenticationState
{
    Unobserved,
    SignedOut,
    SignedIn,
}
