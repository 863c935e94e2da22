namespace NorraTia.Domain.PanelDefinitions;

/// <summary>What one section of a panel definition contains.</summary>
public enum PanelSectionKind
{
    Static,
    KpiStrip,
    Briefing,
    Initiatives,
    Calendar,
    Context,
    Comparison,
    DecisionForm,
    Grid,
}
