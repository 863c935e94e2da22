namespace NorraTia.App.Services;

/// <summary>Commits the engine's scope to a layout; false when the engine did not take it.</summary>
public interface IEngineScopeCommitter
{
    Task<bool> CommitAsync(Guid layoutId, string layoutName, CancellationToken cancellationToken = default);
}
