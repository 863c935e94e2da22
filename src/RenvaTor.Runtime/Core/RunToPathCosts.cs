namespace RenvaTor.Runtime.Core;

internal static class RunToPathCosts {
    internal const double UnknownBlockLengthMm = 1000.0;
    internal const double DivergingTurnoutMm = 1500.0;
    internal const double DarkBlockMm = 1000.0;

    /// <summary>Extra route cost in millimetres for a Block's track class;
    /// unspecified or unknown classes add nothing.</summary>
    internal static double TrackClassMm(string trackClass) => (trackClass ?? "") switch {
        "Main" => 0, "Branch" => 500, "Interchange" or "Runaround" => 3000,
        "Lead" or "Siding" => 4000, "Yard" or "Staging" => 6000,
        "Maintenance" or "Industry" => 8000, _ => 0 };
}
