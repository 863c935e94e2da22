namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// None is the first member and so the default value of the enum.
/// </summary>
public enum DemoRailroadChoice
{
    None,
    Try,
    OpenOrReset
}

public interface IDemoRailroadClient
{
    /// <summary>
    /// The reset flag selects between seeding a fresh demo and resetting an existing one for the
    /// given organization.
    /// </summary>
    Task<RenvaTor.Runtime.Contracts.DemoRailroadResult> SeedDemoRailroadAsync(
        Guid organizationId,
        bool reset,
        CancellationToken cancellationToken = default);
}
