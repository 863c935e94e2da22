namespace RenvaTor.Presentation.Hosting;

/// <summary>
/// ADR-0222 §5.1: the Presentation-owned read used for crash counting and the
/// carried confirmation authority (product spec §3.3). <see cref="Current"/>
/// never throws after construction and returns a stable immutable snapshot;
/// any unresolvable case is <see cref="WorkspaceObservation.Unavailable"/> with
/// a redacted diagnostic, never a crash loop, SQLite handle, or absolute path.
/// Retirement price: deleting this seam returns size truth exactly to the
/// platform read (defaults in <see cref="MainWindowLayout"/>).
/// </summary>
public interface IWorkspaceObservationSource
{
    /// <summary>
    /// Never throws after construction; unresolvable cases are Unavailable with a redacted
    /// diagnostic.
    /// </summary>
    WorkspaceObservation Current { get; }
}
