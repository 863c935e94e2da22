using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Navigation;

/// <summary>
/// The operations-readiness report over the native cloud backend. A failure or a missing snapshot yields
/// no report, so the screen renders nothing instead of faking readiness.
/// </summary>
public sealed class NativeOpsReadinessCatalog : IOpsReadinessCatalog
{
    /// <summary>
    /// Narrowed at construction, so GetAsync never needs a capability check.
    /// </summary>
    private readonly INativeOpsReadinessClient backend;

    public NativeOpsReadinessCatalog(IUserAccountClient account)
    {
        backend = account as INativeOpsReadinessClient
            ?? throw new InvalidOperationException("This backend does not carry ops readiness.");
    }

    public async Task<OpsReadinessReport?> GetAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // Unlike the crew reads, no failure is thrown here, and signed-out and outage cases look
        // the same to callers.
        var result = await backend.GetOpsReadinessAsync(layoutId, cancellationToken).ConfigureAwait(false);
        if (!result.Success || result.Readiness is not { } snapshot)
        {
            return null;
        }

        return new OpsReadinessReport(
            snapshot.LayoutId, snapshot.LayoutName, snapshot.SupportsOperations,
            snapshot.EssentialsMet, snapshot.RoleSurfacesMet,
            snapshot.Items.Select(item => new OpsReadinessItem(
                item.Key, item.Label, (GuidanceTier)item.Tier, item.Consequence, item.IsComplete,
                item.Evidence, item.ActionLabel, item.ActionSurface, item.ActionHref, item.ActionHint)).ToList());
    }
}
