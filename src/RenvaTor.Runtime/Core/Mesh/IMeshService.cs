using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// Composition owns concrete construction (AGENTS.md "Runtime DI boundary"); the membership layer owns a Core
/// abstraction plus an internal impl behind it so the composition has something to construct without a
/// public concrete crossing the boundary. Idle fails closed to a standalone status on a fresh install
/// with no other peer (FULFILLMENT-ZERO-LIFETIME-CLAIM-DESIGN.md "Startup"), so there is intentionally no
/// "start only if mesh previously enabled" gate anymore - every install runs the lifetime claim from
/// power-on (FULFILLMENT-MESH-LIFETIME-CLAIM-DESIGN.md), and ordinary operation does not depend on a live
/// peer.
/// </summary>
internal interface IMeshService : IAsyncDisposable
{
    /// <summary>
    /// A snapshot of the current state, so a caller that needs the latest value must read it again.
    /// </summary>
    MeshStatusSnapshot Status { get; }

    /// <summary>
    /// Runs the lifetime claim from power-on with no enable gate, and falls back to standalone
    /// status when no peer answers.
    /// </summary>
    void Start();

    /// <summary>
    /// Only asks the service to stop; the actual teardown completes when the service is disposed.
    /// </summary>
    void RequestStop();
}
