/*
 * Immutable records for track work on simulation blocks: a work item carries its block ids,
 * status, operator assignment with a generation count, allowed actions and event history, while
 * commands name a session and an expected revision.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationTrackWorkBlock(Guid BlockId,string Name);

public sealed record SimulationTrackWork(Guid WorkId,ImmutableArray<Guid> BlockIds,string Description,string Status,
 Guid? AssignedOperatorId,long AssignmentGeneration,ImmutableArray<string> AllowedActions,ImmutableArray<SimulationTrackWorkEvent> Events);

public sealed record SimulationTrackWorkEvent(Guid EventId,long Sequence,Guid WorkId,Guid SessionId,long Tick,
 Guid OperatorId,long AssignmentGeneration,string Action,string Role,string Text);

/// <summary>
/// BlockIds defaults to an uninitialized ImmutableArray, and the JsonIgnore condition drops it from
/// serialized JSON whenever it stays at that default.
/// </summary>
public sealed record SimulationTrackWorkCommand(Guid SessionId,long ExpectedRevision,string Action,Guid? WorkId=null,
 long? AssignmentGeneration=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)] ImmutableArray<Guid> BlockIds=default,string? Text=null,bool Confirmed=false);
