/*
 * Identifies a train, a turnout point, and the incoming and outgoing edge ids of one traversal.
 */
namespace RenvaTor.Runtime.Core;


internal sealed record NativePhysicalTurnoutTraversal(Guid TrainId, TurnoutIdentity Point, Guid IncomingEdgeId, Guid OutgoingEdgeId);
