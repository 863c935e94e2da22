namespace NorraTia.App.ViewModels;

/// <summary>
/// Where the root workflow banners read their state and send the operator's intents. Changed is
/// raised whenever <see cref="Current"/> may have moved on.
/// </summary>
public interface IRootWorkflowSource
{
    event EventHandler? Changed;

    /// <summary>The newest root snapshot, or null when none can be read.</summary>
    RootWorkflowView? Current { get; }

    /// <summary>Carries out an intent admitted against the snapshot of <paramref name="revision"/>.</summary>
    Task ExecuteAsync(RootWorkflowIntent intent, long revision, CancellationToken cancellationToken);
}
