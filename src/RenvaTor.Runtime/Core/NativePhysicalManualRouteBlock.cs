/*
 * Pairs a block with a route subject and a movement flag, and PermitsTrain decides from these
 * whether a given train may move through the block.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalManualRouteBlock(
    Guid BlockId,
    NativePhysicalRouteSubject Subject,
    bool MovementAllowed,
    NativePhysicalRouteMovementEvaluation? RequestingTrainEvaluation = null)
{
    internal NativePhysicalManualRouteBlock(
        Guid blockId,
        Guid ownerTrainId,
        bool movementAllowed)
        : this(
            blockId,
            ownerTrainId == Guid.Empty
                ? NativePhysicalRouteSubject.UnresolvedBound
                : NativePhysicalRouteSubject.Bound(ownerTrainId),
            movementAllowed)
    {
    }

    internal Guid OwnerTrainId => Subject.TrainId ?? Guid.Empty;

    internal bool PermitsTrain(Guid trainId)
    {
        if (trainId == Guid.Empty || !MovementAllowed)
        {
            return false;
        }

        if (Subject.IsBound)
        {
            return Subject.TrainId == trainId;
        }

        // An unbound subject permits a train only when a requesting-train evaluation is present,
        // applies to that train and is allowed.
        return Subject.IsUnbound &&
               RequestingTrainEvaluation is { } evaluation &&
               evaluation.AppliesTo(trainId) &&
               evaluation.Allowed;
    }
}
