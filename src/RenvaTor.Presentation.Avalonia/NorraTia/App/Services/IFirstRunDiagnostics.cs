namespace NorraTia.App.Services;

/// <summary>
/// Reads the same yes/no the startup gate reads, for the diagnostics surface.
/// </summary>
public interface IFirstRunDiagnostics
{
    /// <summary>
    /// Returns a snapshot only, so callers wanting a fresh answer must call again rather than hold
    /// the result.
    /// </summary>
    Task<FirstRunDiagnosticsRead> ReadAsync(CancellationToken cancellationToken = default);
}
