/*
 * Lists element types, with no input besides a cancellation token.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeElementTypeCatalogClient
{
    Task<CloudElementTypesResult> ListElementTypesAsync(CancellationToken cancellationToken = default);
}
