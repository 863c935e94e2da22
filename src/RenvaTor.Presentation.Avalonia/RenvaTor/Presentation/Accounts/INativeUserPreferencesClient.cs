/*
 * Reads and saves interface preferences. A save takes a request object and returns
 * CloudCatalogAcknowledgementResult rather than the preferences result type.
 */
using System.Collections.Concurrent;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeUserPreferencesClient
{
    Task<CloudInterfacePreferencesResult> GetInterfacePreferencesAsync(
        CancellationToken cancellationToken = default);

    Task<CloudCatalogAcknowledgementResult> SaveInterfacePreferencesAsync(
        CloudSavePreferencesRequest request,
        CancellationToken cancellationToken = default);
}
