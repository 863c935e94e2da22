/*
 * Reads the engine's session projection and logs that session out.
 */
namespace NorraTia.App.Services;

public interface IEngineSessionClient
{
    Task<EngineSessionProjection> GetSessionAsync(CancellationToken cancellationToken = default);

    Task LogoutAsync(CancellationToken cancellationToken = default);
}
