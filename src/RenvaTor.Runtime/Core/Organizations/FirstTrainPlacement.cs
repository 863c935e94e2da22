/*
 * Immutable value pairing a placement status and reason with optional train and block-node ids.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal readonly record struct FirstTrainPlacement(string Status, Guid? TrainId, Guid? BlockNodeId, string Reason);
