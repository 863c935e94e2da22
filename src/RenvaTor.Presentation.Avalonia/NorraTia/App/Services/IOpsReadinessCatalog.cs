namespace NorraTia.App.Services;

/// <summary>Read-only operations-readiness catalog boundary feeding the Module 30 Ready chip and panel; implementations must never throw into the UI and report missing data as an unavailable report.</summary>
public interface IOpsReadinessCatalog
{
    /// <summary>Gets the four-point readiness report for the active layout; an unavailable catalog returns no report (null) and never throws.</summary>
    Task<OpsReadinessReport?> GetAsync(Guid layoutId, CancellationToken cancellationToken = default);
}
