using CommunityToolkit.Mvvm.ComponentModel;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One turnout of the operate console's fallback list, shown when the layout has no authored
/// panel: its node, the position last reported for it, and how it is worked ("powered" turnouts
/// take throw commands).
/// </summary>
public sealed partial class OpsTurnoutRow : ObservableObject
{
    public OpsTurnoutRow(Guid nodeId, string position, string actuation, string? name)
    {
        NodeId = nodeId;
        _position = position;
        Actuation = actuation;
        Name = name;
    }

    public Guid NodeId { get; }

    public string Actuation { get; }

    public string? Name { get; }

    /// <summary>The turnout's name, or the start of its node id where it has none.</summary>
    public string Label => string.IsNullOrWhiteSpace(Name) ? "Turnout " + NodeId.ToString("N")[..8] : Name!;

    public bool IsCommandable => Actuation == "powered";

    [ObservableProperty]
    private string _position;

    /// <summary>Takes the position from the newest layout state.</summary>
    public void ApplyPosition(string position) => Position = position;
}
