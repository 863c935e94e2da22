namespace NorraTia.App.Services;

/// <summary>
/// Which of the three ways a refresh resolved.
/// </summary>
public enum LayoutRefreshOutcome
{
    /// <summary>
    /// The layout already matched its saved files and nothing changed.
    /// </summary>
    UpToDate,

    /// <summary>
    /// The refresh ran and changed the layout.
    /// </summary>
    Updated,

    /// <summary>
    /// No refresh took place, as distinct from one that found nothing to change.
    /// </summary>
    NotRefreshed,
}
