namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>Registry values for the primary's clock-mastership policy.</summary>
public static class MeshClockFailoverModes
{
    /// <summary>Ride the primary's clock during the ladder, then hard stop.</summary>
    public const string HardStop = "hard_stop";

    /// <summary>Promote a secondary only if it declared ordinary clock capability.</summary>
    public const string AutoElect = "auto_elect";

    /// <summary>Disarmed: no preconfigured clock candidate is eligible.</summary>
    public const string None = "none";

    /// <summary>True when the value is one of the policies above.</summary>
    public static bool IsKnown(string value)
    {
        // Exact, case-sensitive match only: "Hard_Stop", " none" or null are unknown, so registry
        // values must be stored in this lowercase form.
        return value is HardStop or AutoElect or None;
    }
}
