using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The era whose vocabulary a crew-management surface uses. The crew record
/// itself is era-neutral; this is only about which words the panel uses.
/// </summary>
public enum CrewPanelEra
{
    /// <summary>
    /// Modern is the first member, so default(CrewPanelEra) is Modern, and every mapping below also
    /// falls back to Modern wording.
    /// </summary>
    Modern,
    Transition,
    Steam,
}

/// <summary>
/// Maps the active installation era onto the crew vocabulary.
/// </summary>
public static class CrewEraLabels
{
    /// <summary>
    /// Only EarlySteam and LateSteam read as Steam; any other RailroadEra value, including one added
    /// later or an undefined cast, gets Modern vocabulary.
    /// </summary>
    public static CrewPanelEra FromRailroadEra(RailroadEra era) =>
        era switch
        {
            RailroadEra.EarlySteam or RailroadEra.LateSteam => CrewPanelEra.Steam,
            RailroadEra.Transition => CrewPanelEra.Transition,
            _ => CrewPanelEra.Modern,
        };

    /// <summary>
    /// Each label method keys on Steam and Transition only; any other value takes the Modern text,
    /// so a new CrewPanelEra member shows Modern wording until it is added here.
    /// </summary>
    public static string PanelTitle(CrewPanelEra era) =>
        era switch
        {
            CrewPanelEra.Steam => "Crew Call Board",
            CrewPanelEra.Transition => "Dispatcher's Crew Desk",
            _ => "Crew Management",
        };

    public static string Subtitle(CrewPanelEra era) =>
        era switch
        {
            CrewPanelEra.Steam =>
                "Post train calls and move crew between the Extra Board and assignments.",
            CrewPanelEra.Transition =>
                "Call crews by radio. Match engineers to trains via the dispatcher's board.",
            _ => "Assign crews to trains. Pick an available crew member, then assign them.",
        };

    /// <summary>
    /// Transition shares the Modern "Crew Roster" heading; only Steam has its own.
    /// </summary>
    public static string CrewSectionTitle(CrewPanelEra era) =>
        era == CrewPanelEra.Steam ? "Extra Board" : "Crew Roster";

    public static string AssignmentsSectionTitle(CrewPanelEra era) =>
        era switch
        {
            CrewPanelEra.Steam => "Crews Called",
            CrewPanelEra.Transition => "On Duty",
            _ => "Active Assignments",
        };

    public static string AssignedLabel(CrewPanelEra era) =>
        era switch
        {
            CrewPanelEra.Steam => "✎ CREW CALLED",
            CrewPanelEra.Transition => "📻 ASSIGNED TO",
            _ => "👤 ASSIGNED TO",
        };

    /// <summary>
    /// The status a crew member reads as in the chosen era. The stored
    /// <see cref="CrewStatus"/> is unchanged — only its presentation differs.
    /// </summary>
    public static string StatusLabel(CrewStatus status, CrewPanelEra era) =>
        era switch
        {
            CrewPanelEra.Steam => status switch
            {
                CrewStatus.Available => "On Extra Board",
                CrewStatus.OnDuty => "Called",
                CrewStatus.OffDuty => "Off",
                CrewStatus.Rest => "On Rest",
                CrewStatus.Unavailable => "Unavailable",
                _ => "Unknown",
            },
            CrewPanelEra.Transition => status switch
            {
                CrewStatus.Available => "Standing By",
                CrewStatus.OnDuty => "On Duty",
                CrewStatus.OffDuty => "Off Duty",
                CrewStatus.Rest => "Resting",
                CrewStatus.Unavailable => "Out of Service",
                _ => "Unknown",
            },
            _ => status switch
            {
                CrewStatus.Available => "Available",
                CrewStatus.OnDuty => "On Duty",
                CrewStatus.OffDuty => "Off Duty",
                CrewStatus.Rest => "Rest",
                CrewStatus.Unavailable => "Unavailable",
                _ => "Unknown",
            },
        };
}
