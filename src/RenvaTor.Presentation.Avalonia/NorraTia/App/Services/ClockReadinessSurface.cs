using System.Runtime.CompilerServices;

namespace NorraTia.App.Services;

/// <summary>Visible state for the first-use device-clock attestation. Silent states stay silent.</summary>
public enum ClockReadinessSurface
{
    /// <summary>
    /// Silent is the zero value, so a surface that has never been set shows nothing.
    /// </summary>
    Silent,
    Checking,
    ConfirmClock,
    ClockLooksWrong,
    CheckFailed,
    Confirmed,
}
