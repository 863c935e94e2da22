/*
 * Reads and saves industry spots, and both calls return IndustrySpotsResult, so a save yields a
 * result shaped like a read. The drain call takes no arguments and no cancellation token.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface IIndustrySpotsClient
{
    Task<IndustrySpotsResult> ReadIndustrySpotsAsync(
        ReadIndustrySpotsRequest request,
        CancellationToken cancellationToken = default);

    Task<IndustrySpotsResult> SaveIndustrySpotAsync(
        SaveIndustrySpotRequest request,
        CancellationToken cancellationToken = default);

    Task DrainIndustrySpotsAsync();
}
