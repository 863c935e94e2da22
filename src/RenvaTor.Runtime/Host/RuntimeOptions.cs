/*
 * Immutable records carry driver usage data for return and the server-mesh settings; the usage
 * record also provides a shared empty value.
 */
using System.Collections.Immutable;
using System.Net;
using RenvaTor.Runtime.Core.Mesh;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// Groups the usage batches, their sequence numbers and a record count into one immutable value.
/// </summary>
internal sealed record DriverUsageForReturn(
    ImmutableArray<OrganizationReturnUsageBatch> Batches,
    ImmutableArray<long> Sequences,
    int Records)
{
    /// <summary>
    /// Shared empty value, with zero records and arrays set to Empty rather than default, since
    /// enumerating a default ImmutableArray throws.
    /// </summary>
    internal static readonly DriverUsageForReturn None = new(
        ImmutableArray<OrganizationReturnUsageBatch>.Empty,
        ImmutableArray<long>.Empty,
        0);
}

/// <summary>
/// Server-mesh options: port, bind address and static endpoints.
/// </summary>
internal sealed record RuntimeMeshOptions(
    int Port,
    IPAddress? Bind,
    ImmutableArray<MeshStaticEndpoint> Endpoints);
