using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// Composition owns concrete construction (AGENTS.md "Runtime DI boundary"); the authority module owns a
/// Core abstraction plus an internal impl behind it so the composition has something to construct
/// without a public concrete crossing the boundary.
/// </summary>
internal interface IMeshAuthorityService : IMeshService
{
    /// <summary>
    /// The fail-fast check that accessory commands consult, exposed here so those callers never
    /// need a dependency on the authority module itself.
    /// </summary>
    IMeshActuationGate Gate { get; }

    /// <summary>Reasons: CONFIG-CC-CONTROL-PLANE.</summary>
    Task<MeshTakeoverResult> TakeoverAsync(MeshTakeoverRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancels the active session, lets the supervisor rebuild its authority role from a clean state
    /// (reloading persisted preferences from disk), and waits for a fresh session to be running again.
    /// Reasons: FULFILLMENT-MESH-LAYOUT-IDENTITY-DESIGN.md.
    /// </summary>
    Task<string> RestartAsync(string operatorName, CancellationToken cancellationToken = default);
}
