namespace NorraTia.App.ViewModels;

/// <summary>How a yard figure reads at a glance: plain, healthy, worth a look, a problem, or a note.</summary>
public enum YardKpiTone
{
    Neutral,
    Good,
    Warn,
    Bad,
    Info,
}

/// <summary>One headline figure of the yard overview strip.</summary>
public sealed record YardKpi(string Label, string Value, YardKpiTone Tone);
