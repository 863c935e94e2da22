namespace NorraTia.App.Services;

/// What a train's tag carries, end for end: which end its travel end is, which
/// end is at its front, how it is moving, and which ends its engines are on.
///
/// Every field is independent and any field may be unknown.
public sealed record OpsTrainTag(
    Guid BlockId,
    string TravelEnd,
    string FrontEnd,
    string Motion,
    string Engines)
{
    /// How the operator reads this train's tag aloud: one plain sentence per fact
    /// they know, so the same train is described the same way every time.
    /// Empty when nothing is known at all.
    public string? Sentence
    {
        // Only the stopped case names FrontEnd. The other motions name TravelEnd, and an unknown
        // motion still yields a sentence when TravelEnd is set.
        get
        {
            // Travel end: which way the engineer is steering toward.
            var travel = Motion switch
            {
                "forward" => TravelEnd is null ? "Moving forward." : "Moving forward toward " + EndName(TravelEnd) + ".",
                "reverse" => TravelEnd is null ? "Reversing (shoving or backing)." : "Reversing (shoving or backing) toward " + EndName(TravelEnd) + ".",
                "stopped" => FrontEnd is null ? "Stopped." : "Stopped, facing " + EndName(FrontEnd) + ".",
                _ => TravelEnd is null ? null : "Heading toward " + EndName(TravelEnd) + ".",
            };
            // A rear engine sits at the end opposite the front, so its end is flipped: FrontEnd
            // "TowardEnd1" reads "toward End 2".
            var engines = Engines switch
            {
                "front" => FrontEnd is null ? "Engine at the front." : "Engine at the front, toward " + EndName(FrontEnd) + ".",
                "rear" => FrontEnd is null ? "Engine at the rear." : "Engine at the rear, toward " + EndName(Opposite(FrontEnd)) + ".",
                "both" => "Engines at both ends.",
                "middle" => "Engine in the middle of the train.",
                _ => null,
            };
            // Null parts are dropped, so with neither part the result is an empty string. Example:
            // reverse toward TowardEnd2 with a rear engine and front TowardEnd1 gives "Reversing
            // (shoving or backing) toward End 2. Engine at the rear, toward End 2."
            return string.Join(' ', new[] { travel, engines }.Where(part => part is not null));
        }
    }

    /// Only the facts this build knows. `null` on any value it does not know,
    /// so such a field reads as "not said".
    public OpsTrainTag Known() => this with
    {
        TravelEnd = IsEnd(TravelEnd) ? TravelEnd : null,
        FrontEnd = IsEnd(FrontEnd) ? FrontEnd : null,
        Motion = Motion is "forward" or "reverse" or "stopped" ? Motion : null,
        Engines = Engines is "front" or "rear" or "both" or "middle" ? Engines : null,
    };

    /// True when this tag says nothing at all.
    public bool KnowsNothing() => TravelEnd is null && FrontEnd is null && Motion is null && Engines is null;

    private static bool IsEnd(string? end) => end is "TowardEnd1" or "TowardEnd2";

    /// <summary>
    /// Any value other than TowardEnd1 reads as End 2.
    /// </summary>
    private static string EndName(string end) => end == "TowardEnd1" ? "End 1" : "End 2";

    private static string Opposite(string end) => end == "TowardEnd1" ? "TowardEnd2" : "TowardEnd1";
}
