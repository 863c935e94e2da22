/*
 * Lists the open layout's hardware-learn roster as rolling stock, but only when the account's
 * selected layout matches the layout open on screen. It reads the current layout, then the
 * account's organization files for a mount and a selected layout, and only then asks the
 * hardware-learn backend for that mount and layout. Any missing or mismatched step yields an empty
 * list rather than an error, and consists are never provided.
 */
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// Reads the equipment shown in Vehicles from the hardware-learn roster of the open layout, as long as the
/// account's selected layout is that same layout.
/// </summary>
public sealed class NativePackageRosterCatalog : IRosterCatalog
{
    private readonly global::RenvaTor.Presentation.Accounts.INativeHardwareLearnClient _backend;
    private readonly global::RenvaTor.Presentation.Accounts.IUserAccountClient _account;
    private readonly ICurrentLayoutContext _layout;

    public NativePackageRosterCatalog(
        global::RenvaTor.Presentation.Accounts.IUserAccountClient account,
        ICurrentLayoutContext layout)
    {
        _account = account ?? throw new ArgumentNullException(nameof(account));
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _backend = account as global::RenvaTor.Presentation.Accounts.INativeHardwareLearnClient
            ?? throw new InvalidOperationException("This backend does not read a roster.");
    }

    public async Task<IReadOnlyList<RosterItem>> ListRollingStockAsync(CancellationToken cancellationToken = default)
    {
        // No layout open, or an empty id, gives an empty fleet without contacting the account.
        var layoutId = _layout.Current?.LayoutId;
        if (layoutId is null || layoutId == Guid.Empty)
        {
            return Array.Empty<RosterItem>();
        }

        // A failed request, no mount or a different selected layout all give an empty list, so a
        // roster for a layout other than the open one is never shown.
        var selection = await _account.GetOrganizationFilesAsync(cancellationToken).ConfigureAwait(true);
        if (!selection.Success
            || selection.Files.MountId is not { } mount
            || selection.Files.SelectedLayoutId != layoutId)
        {
            return Array.Empty<RosterItem>();
        }

        var roster = await _backend.ReadHardwareLearnRosterAsync(
            new HardwareLearnScopeRequest(mount, layoutId.Value), cancellationToken).ConfigureAwait(true);
        // Maps each learned row one to one, converting the odometer to decimal to fit RosterItem.
        return roster.Select(row => new RosterItem(
            row.Id,
            row.Name,
            row.RoadName,
            row.RoadNumber,
            row.DccAddress,
            row.RollingStockType,
            row.Scale,
            row.DecoderFamily,
            row.DecoderModel,
            (decimal)row.OdometerMiles,
            row.HasSpeedProfile,
            row.HasPhoto,
            row.ActiveConsistId,
            NeedsReview: null)).ToArray();
    }

    /// <summary>
    /// Always empty: this source supplies rolling stock only.
    /// </summary>
    public Task<IReadOnlyList<RosterConsist>> ListConsistsAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<RosterConsist>>(Array.Empty<RosterConsist>());
    }
}
