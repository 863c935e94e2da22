namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0217 native physical production setup. Its adopted desired state controls only the
/// local conveyor rail; semantic demand, storage, hand timing and residency remain absent
/// presentation-host state.
/// </summary>
public interface IPhysicalIndustryClient
{
    /// <summary>
    /// The adopted desired state controls only the local conveyor rail.
    /// </summary>
    Task<PhysicalIndustryResult> ReadPhysicalIndustryAsync(
        PhysicalIndustryRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalIndustryResult> ChangePhysicalIndustryAsync(
        PhysicalIndustryRequest request,
        CancellationToken cancellationToken = default);

    Task DrainPhysicalIndustryAsync();
}
