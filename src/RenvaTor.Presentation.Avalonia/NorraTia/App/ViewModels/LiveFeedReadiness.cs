namespace NorraTia.App.ViewModels;

/// <summary>Where the editor's live feed stands: waiting for its first report, live, or unavailable.</summary>
public enum LiveFeedReadiness
{
    Loading,
    Live,
    Unavailable,
}
