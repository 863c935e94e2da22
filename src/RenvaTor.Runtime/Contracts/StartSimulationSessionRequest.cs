namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Client request to start a simulation session.
/// </summary>
public sealed record StartSimulationSessionRequest(
    System.Guid OrganizationId,
    System.Guid MountId,
    System.Guid LayoutId,
    long DefinitionRevision)
{
    /// <summary>
    /// Stays null when the request omits an era code.
    /// </summary>
    public string EpisodeEraCode { get; init; }
    /// <summary>
    /// Applies only when the initializer leaves Profile unset.
    /// </summary>
    public string Profile { get; init; } = "Arcade";
}
