namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// The presentation's account seam (product spec §3.1; ADR-0111). Tokens and the
/// machine root never cross it: success carries an identity-only observation and
/// every failure is an allow-listed variant. The contract types are the same
/// projected <c>RenvaTor.Runtime.Contracts.UserAccount…</c> types the host's
/// unified client implements (ADR-0108 backlog retirement), so presentation binds
/// them directly.
/// <para>
/// Cancellation contract: each command may be cancelled only while its own request
/// is pending and before host acceptance; once accepted, it must resolve to a
/// distinguishable deadline/host-gone identity-free failure. The shell serializes
/// account commands and keeps <see cref="Changed"/> as the sole account fact.
/// </para>
/// </summary>
public interface IUserAccountClient
{
    /// <summary>
    /// Identity-only; tokens and the machine root never appear here.
    /// </summary>
    UserAccountObservation Current { get; }
    /// <summary>
    /// The sole account fact the shell listens to.
    /// </summary>
    event EventHandler? Changed;
    Task<UserAccountResult> RestoreAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A command may be cancelled only before host acceptance; afterwards it resolves to an
    /// identity-free deadline or host-gone failure.
    /// </summary>
    Task<UserAccountResult> LoginAsync(
        string email,
        string password,
        string deviceName,
        CancellationToken cancellationToken = default);
    Task<UserAccountResult> SignOutAsync(CancellationToken cancellationToken = default);
    Task<UserAccountResult> AcknowledgePriorSessionAsync(CancellationToken cancellationToken = default);
    Task<UserOrganizationsResult> GetOrganizationsAsync(CancellationToken cancellationToken = default);
    Task<OrganizationFilesResult> GetOrganizationFilesAsync(CancellationToken cancellationToken = default);
    Task<OrganizationFilesResult> SelectOrganizationAsync(Guid organizationId, CancellationToken cancellationToken = default);
    Task<OrganizationFilesResult> SelectLayoutAsync(Guid mountId, Guid layoutId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The expected catalog revision guards the import against a catalog that changed since it was
    /// read.
    /// </summary>
    Task<OrganizationFilesResult> ImportOrganizationFileAsync(
        Guid organizationId,
        string sourcePath,
        long expectedCatalogRevision,
        CancellationToken cancellationToken = default);
    Task<OrganizationFilesResult> OpenPackageAsync(string sourcePath, CancellationToken cancellationToken = default);
    Task<OrganizationFilesResult> ClosePackageAsync(CancellationToken cancellationToken = default);
}
