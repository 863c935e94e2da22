namespace NorraTia.Domain.RenvaTor.Coupling;

/// <summary>
/// Classifies a NorraTia coupler-type string (as exposed by RenvaTor's <c>coupling-types</c> resource)
/// into a mechanical coupler family, for coupler-family-mismatch detection (§6).
///
/// This is intentionally OPINIONATED, because the coupler family is not part of the coupler-type data itself:
/// <list type="bullet">
///   <item><description><b>Horn-hook</b>: X2F-compatible couplers and anything named horn-hook
///   (see <c>RenvaTor/Couplers.md</c>).</description></item>
///   <item><description><b>Knuckle</b>: McHenry (incl. AccuMate / EZ-Mate variants) and Kadee are
///   mechanically compatible knuckle couplers.</description></item>
///   <item><description><b>Rapido</b>: its own family.</description></item>
/// </list>
///
/// Anything else (Schaku, unrecognised) is <see cref="CouplerFamily.Unknown"/>; a
/// coupling with Unknown is a warning, not a block (Decisions.md D2).
/// </summary>
public static class CouplerFamilyClassifier
{
    public static CouplerFamily Classify(string? couplerType)
    {
        if (string.IsNullOrWhiteSpace(couplerType))
        {
            return CouplerFamily.Unknown;
        }

        // Matching uses lower-cased substrings, so a type string only has to contain a keyword to
        // match, for example "Kadee #5 knuckle" is Knuckle.
        string t = couplerType.Trim().ToLowerInvariant();

        // The order of checks decides ties: a string containing both "x2f" and "kadee" is
        // classified as HornHook.
        if (t.Contains("x2f") || t.Contains("horn-hook") || t.Contains("horn hook") || t.Contains("hornhook"))
        {
            return CouplerFamily.HornHook;
        }

        if (t.Contains("rapido"))
        {
            return CouplerFamily.Rapido;
        }

        if (t.Contains("kadee") || t.Contains("mchenry") || t.Contains("accumate") ||
            t.Contains("ez-mate") || t.Contains("ezmate") || t.Contains("ez mate") || t.Contains("knuckle"))
        {
            return CouplerFamily.Knuckle;
        }

        return CouplerFamily.Unknown;
    }
}
