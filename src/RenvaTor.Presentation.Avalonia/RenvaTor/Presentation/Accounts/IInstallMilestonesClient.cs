/*
 * A single asynchronous, cancellable read of install milestones.
 */
namespace RenvaTor.Presentation.Accounts;

public interface IInstallMilestonesClient
{
    Task<RenvaTor.Runtime.Contracts.InstallMilestonesResult> ReadInstallMilestonesAsync(
        CancellationToken cancellationToken = default);
}
