/*
 * A single cancellable read of the package roster, with no other input.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativePackageRosterClient
{
    Task<PackageRosterResult> ReadPackageRosterAsync(CancellationToken cancellationToken = default);
}
