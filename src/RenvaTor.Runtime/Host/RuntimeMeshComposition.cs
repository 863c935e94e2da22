using System.Collections.Immutable;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Mesh;

namespace RenvaTor.Runtime.Host;

// The mesh identity and transport switches. A caller may supply its own
// key store or opt into a process-only key store.
internal sealed record RuntimeMeshComposition(
    ICredentialRootKeyStore? KeyStore = null,
    bool ProcessOnlyKeys = false,
    Func<CancellationToken, ValueTask<MeshPackagePairing>>? PackagePairing = null,
    Func<CancellationToken, Task<string?>>? RevocationAuthority = null,
    TimeProvider? Clock = null,
    Func<MeshTransportOptions, MeshTransportOptions>? Tune = null,
    bool DnsSdDiscovery = true,
    Func<ImmutableArray<MeshLocalNetwork>>? LocalNetworks = null,
    MeshTimingOptions? Timing = null);
