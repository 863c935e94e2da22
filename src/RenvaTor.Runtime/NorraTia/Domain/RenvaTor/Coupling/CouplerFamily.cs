namespace NorraTia.Domain.RenvaTor.Coupling;

/// <summary>Coarse coupler-system family for compatibility checks (Unknown until a real coupler id is selected).</summary>
public enum CouplerFamily
{
    /// <summary>
    /// Stays Unknown until a real coupler id is selected, and then yields the CouplerUnknown
    /// warning.
    /// </summary>
    Unknown,
    Knuckle,
    HornHook,
    Rapido,
}
