/*
 * Wraps simulation data in choice objects for selection lists. Dispatcher choices derive their
 * availability and title from the candidate, and track-work block choices report selection changes
 * through a callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed record SimulationDispatcherChoice(SimulationDispatcherCandidate Candidate)
{
    /// <summary>
    /// Available needs both a null Reason and a non-empty template id, so a candidate with no
    /// Reason but an id of Guid.Empty is still unavailable.
    /// </summary>
    public bool Available => Candidate.Reason is null && Candidate.TemplateId is { } id && id != Guid.Empty;
    public string Title => $"{Candidate.Name} · {Candidate.Era} · {Candidate.SkillLevel} · {(Available ? "Available" : "Unavailable")}";
}

public sealed record SimulationFormationChoice(
    SimulationConductorEquipment Equipment,
    string Title,
    Guid? AssignedTrainId = null,
    Guid? DetachedCutId = null);

public sealed record SimulationInspectionChoice(Guid Id, string Title);

public sealed record SimulationIndustryChoice(Guid? Id, string Title);

public sealed class SimulationTrackWorkBlockChoice(
    Guid blockId,
    string name,
    bool selected,
    Action<SimulationTrackWorkBlockChoice> changed) : ObservableObject
{
    public Guid BlockId { get; } = blockId;
    public string Name { get; } = name;
    public bool IsSelected
    {
        get => selected;
        set
        {
            // SetProperty returns false when the value is unchanged, so the callback runs only on
            // a real change and only after the property notification is raised.
            if (SetProperty(ref selected, value))
                changed(this);
        }
    }
}
