using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;
/// <summary>
/// Sends authenticated Runtime-owned DCC/DCC++ EX train-movement diagnosis commands without exposing live device streams.
/// </summary>
public interface ITrainMovementClient
{
    /// <summary>
    /// Builds a packet only when live identity is proven and refuses physical transmission until an organization relay is available.
    /// </summary>
    Task<TrainMovementResult> DiagnoseTrainMovementAsync(TrainMovementRequest request, CancellationToken cancellationToken = default);

    /// <summary>Re-reads the canonical layout's movement wiring and device health without requiring a locomotive profile.</summary>
    Task<TrainMovementResult> ReadLayoutMovementHealthAsync(TrainMovementRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlinks one vehicle by discarding the organization-scoped user profile and the vehicle's Runtime-owned physical memory
    /// slots through the existing quiescent drain. No raw EX-CS history packet leaves Runtime.
    /// </summary>
    Task<TrainMovementResult> UnlinkConsistAsync(TrainMovementUnlinkRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(new TrainMovementResult(false, null, null, "train_movement_unavailable"));
    /// <summary>
    /// Clears the Runtime-owned virtual 2E start-up profile and recorded commissioning report after every Runtime command has
    /// drained. No live start-up history packet is exposed or synthesized.
    /// </summary>
    Task DrainTrainMovementAsync();
}
