/*
 * Records an operator's manual turnout switch in a session, whether it was accepted and why, and
 * the saved state revision.
 */
using System.Buffers.Binary;
namespace RenvaTor.Runtime.Contracts;
public sealed record PhysicalManualSwitchReport(long Sequence,Guid SessionId,DateTimeOffset At,Guid OperatorId,string TurnoutId,string? Position,Guid? RequestId,bool Directed,bool Accepted,string? Reason,string? Evidence,long SavedStateRevision);
