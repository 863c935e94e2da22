namespace RenvaTor.Runtime.Contracts;

/// <summary>Operation contract for the simulation session: the endpoint path,
/// the bounds on the operations projection, and the accepted profile atoms.
/// Unrecognized profiles fail closed to <c>null</c>.</summary>
public static class SimulationOperationsProtocol
{
    /// <summary>
    /// Clients and server share this path, so changing it breaks every caller built against the old
    /// value.
    /// </summary>
    public const string CommandPath = "/api/v1/simulation-session/operations";
    /// <summary>
    /// The maximums bound each collection in the operations projection; MaximumTextLength caps each
    /// text field at 240 characters.
    /// </summary>
    public const int MaximumJobs = 128;
    public const int MaximumDispatcherCandidates = 4096;
    public const int MaximumDispatcherRequests = 32;
    public const int MaximumDispatcherMessages = 16;
    public const int MaximumConductorJobs = 128;
    public const int MaximumConductorEquipment = 512;
    public const int MaximumConductorEvents = 128;
    public const int MaximumEvents = 512;
    public const int MaximumLegs = 64;
    public const int MaximumNotes = 8;
    public const int MaximumTextLength = 240;
    /// <summary>
    /// These atom strings are compared exactly and case-sensitively by KnownProfile, so "arcade" or
    /// " Arcade" maps to null.
    /// </summary>
    public const string Arcade = "Arcade";
    public const string OperatingSession = "OperatingSession";
    /// <summary>
    /// Error code and remedy text for a session whose profile resolved to null, which has no
    /// default kind.
    /// </summary>
    public const string SessionKindUnknown = "session_kind_unknown";
    public const string SessionKindUnknownRemedy =
        "Close this session and start a new one to choose its kind.";

    /// <summary>Profile atom for a typed richness ordinal; a missing or
    /// unknown ordinal → null.</summary>
    public static string? ProfileFromRichnessOrdinal(int? ordinal) => ordinal switch
    {
        0 => Arcade,
        1 => OperatingSession,
        _ => null,
    };

    /// <summary>Profile atom when <paramref name="token"/> is one of the two
    /// known, accepted atoms; otherwise <c>null</c> (fail-closed: a missing or
    /// unrecognized profile is unknown, never a guessed default).</summary>
    public static string? KnownProfile(string? token) =>
        token is Arcade or OperatingSession ? token : null;
}
