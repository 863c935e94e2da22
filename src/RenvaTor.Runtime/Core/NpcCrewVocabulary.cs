namespace RenvaTor.Runtime.Core;

/// <summary>
/// The words NPC crew records may use.
/// </summary>
internal static class NpcCrewVocabulary
{
    /// <summary>An era is one of the episode eras, matched exactly; null is no era.</summary>
    internal static bool Era(string? value) => value is not null && NativeEpisodeCatalog.Eras.Contains(value);

    private static readonly string[] Roles =
        ["Dispatcher", "Yardmaster", "LocomotiveEngineer", "Conductor", "TowerOperator", "Observer", "Brakeman", "StationAgent"];
    private static readonly string[] CrewRoles =
        ["Engineer", "Conductor", "Brakeman", "Fireman", "Dispatcher", "Yardmaster", "TowerOperator", "CrewCaller"];
    private static readonly string[] Skills = ["Novice", "Intermediate", "Experienced", "Expert"];
    private static readonly string[] States = ["Active", "Available", "OnDuty", "OffDuty", "Rest", "Inactive", "Unavailable"];
    private static readonly string[] TrafficLevels = ["Light", "Medium", "Heavy"];

    /// <summary>A persona role is one of the session roles, matched exactly.</summary>
    internal static bool Role(string? value) => value is not null && Roles.Contains(value, StringComparer.Ordinal);

    /// <summary>A crew role is one of the crew seat roles, matched exactly.</summary>
    internal static bool CrewRole(string? value) => value is not null && CrewRoles.Contains(value, StringComparer.Ordinal);

    internal static bool Skill(string? value) => value is not null && Skills.Contains(value, StringComparer.Ordinal);

    internal static bool State(string? value) => value is not null && States.Contains(value, StringComparer.Ordinal);

    internal static bool Traffic(string? value) => value is not null && TrafficLevels.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// The crew seat a persona role filled before seats had their own roles: the engineer for a
    /// locomotive engineer, the same word for the seat roles, and null for roles no seat carries.
    /// </summary>
    internal static string? LegacyCrewRole(string? role) => role switch
    {
        "LocomotiveEngineer" => "Engineer",
        "Conductor" or "Brakeman" or "Dispatcher" or "Yardmaster" or "TowerOperator" => role,
        _ => null,
    };
}
