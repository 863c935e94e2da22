/*
 * Seeds demo railroad data for one organization, given a reset flag and a cancellation token.
 */
namespace RenvaTor.Presentation.Accounts;

public interface IDemoRailroadClient
{
    Task<RenvaTor.Runtime.Contracts.DemoRailroadResult> SeedDemoRailroadAsync(
        Guid organizationId,
        bool reset,
        CancellationToken cancellationToken = default);
}
