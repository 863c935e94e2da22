/*
 * Keeps per-session operating statistics for one mounted layout in a SQLite working store,
 * alongside a usage ledger that must always agree on binding id, start and end. A session is
 * adopted, records distinct activities, accrues usage and then ends; ending freezes a JSON
 * payload, writes a session log row and queues a pending change. That change is listed by Pending
 * until Acknowledge removes it, given the matching change id and digest. Every entry point runs
 * inside database.ExecuteExclusive, and writes re-read their rows in the same transaction,
 * throwing if anything differs from what was intended.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RenvaTor.Runtime.Core;
internal sealed record SessionLifecycleResult(bool Accepted, bool Changed, bool RolledBack, string Reason, LocalPackageSession Session, long? SealedGeneration=null);
/// <summary>
/// Statistics are stored as canonical JSON, one row per session id in rcd_stats_v1_sessions, with
/// action ids kept in rcd_stats_v1_actions so repeated activity is not counted twice.
/// </summary>
internal sealed class SessionStatisticsLedger
{
 private readonly WorkingStoreDatabase database; private readonly Guid layout; private readonly SessionUsageLedger usage; private readonly Action<UsageCommitCheckpoint>? checkpoint;
 /// <summary>
 /// Rejects an empty layout and prepares the schema before the usage ledger is built, so both
 /// ledgers share this database and the optional checkpoint hook.
 /// </summary>
 internal SessionStatisticsLedger(WorkingStoreDatabase database,Guid layout,Action<UsageCommitCheckpoint>? checkpoint=null){if(layout==Guid.Empty)throw new ArgumentException("Mounted layout is required.",nameof(layout));this.database=database;this.layout=layout;this.checkpoint=checkpoint;SessionStatisticsSchema.Prepare(database);usage=new SessionUsageLedger(database,layout,checkpoint);}
 /// <summary>
 /// Re-adopting a live session returns its stored binding with NewlyBound false after checking
 /// usage agrees. Otherwise the statistics row is saved inside the usage Bind callback. A usage
 /// binding that already existed without statistics throws instead of pairing them silently.
 /// </summary>
 internal SessionUsageBinding Adopt(Guid session,DateTimeOffset now)=>database.ExecuteExclusive(()=>{UsageJson.RequireUtc(now);var initial=database.Read(db=>Load(db,session));if(initial is not null){VerifyUsage(initial);if(initial.EndedAt is not null)throw new InvalidDataException("Ended statistics cannot be adopted again.");return new SessionUsageBinding(session,initial.BindingId,false);}var binding=usage.Bind(session,now,(db,tx,usageState)=>Save(db,tx,new(){SessionId=session,LayoutId=layout,BindingId=usageState.BindingId,StartedAt=usageState.StartedAt}));if(!binding.NewlyBound)throw new InvalidDataException("Existing usage has no matching statistics; explicit reconciliation is required.");return binding;});
 /// <summary>
 /// Undoes only an adoption this binding created that still matches, has not ended and has no
 /// accepted actions. Any mismatch returns false rather than throwing. The delete runs in the usage
 /// rollback callback and is confirmed by reloading.
 /// </summary>
 internal bool RollbackEmptyAdoption(SessionUsageBinding binding)=>database.ExecuteExclusive(()=>{if(!binding.NewlyBound)return false;var state=database.Read(db=>Load(db,binding.SessionId));if(state is null||state.BindingId!=binding.BindingId||state.EndedAt is not null||state.AcceptedActions!=0)return false;VerifyUsage(state);return usage.RollbackEmptyBinding(binding,(db,tx)=>{SessionStatisticsSql.WriteOne(db,tx,"DELETE FROM rcd_stats_v1_sessions WHERE session_id=$id",("$id",binding.SessionId.ToString("D")));if(Load(db,binding.SessionId,tx)is not null)throw new InvalidDataException("Statistics adoption rollback did not persist.");});});
 /// <summary>
 /// For an ended session, this also checks the session log row and the pending change against the
 /// state, outside any transaction.
 /// </summary>
 internal SessionStatisticsState Read(Guid session)=>database.ExecuteExclusive(()=>{var state=database.Read(db=>Load(db,session))??throw new InvalidDataException("Session statistics are not adopted.");VerifyUsage(state);if(state.EndedAt is not null)database.Read(db=>{RequireTerminal(db,null,state);return true;});return state;});
 /// <summary>
 /// Idempotent per action id: an id already stored for the same session and kind returns false
 /// without counting, even after the session ended. The same id with a different session or kind
 /// throws. A RouteLocked action on a state with AcceptedActions 4 and RoutesSet 1 gives 5 and 2.
 /// Kinds outside the three cases raise only AcceptedActions, and checked arithmetic throws on
 /// overflow.
 /// </summary>
 internal bool Record(Guid session,Guid action,SessionActivityKind kind)=>database.ExecuteExclusive(()=>{if(action==Guid.Empty||!Enum.IsDefined(kind))throw new InvalidDataException("Session activity identity or kind is invalid.");var state=Read(session);if(database.Read(db=>{using var probe=SessionStatisticsSql.Command(db,null,"SELECT session_id,kind FROM rcd_stats_v1_actions WHERE action_id=$id",("$id",action.ToString("D")));using var reader=probe.ExecuteReader();if(!reader.Read())return false;if(reader.GetString(0)!=session.ToString("D")||reader.GetString(1)!=kind.ToString())throw new InvalidDataException("Session activity identity conflicts.");return true;}))return false;if(state.EndedAt is not null)throw new InvalidDataException("Ended statistics cannot accept new activity.");state.AcceptedActions=checked(state.AcceptedActions+1);switch(kind){case SessionActivityKind.RouteLocked:state.RoutesSet=checked(state.RoutesSet+1);break;case SessionActivityKind.TurnoutWriteAccepted:state.TurnoutsThrown=checked(state.TurnoutsThrown+1);break;case SessionActivityKind.TrainStarted:state.TrainsOperated=checked(state.TrainsOperated+1);break;}
// The state and the action row are written together, then both are read back within the
// transaction before commit.
Commit((db,tx)=>{Save(db,tx,state);SessionStatisticsSql.WriteOne(db,tx,"INSERT INTO rcd_stats_v1_actions(action_id,session_id,kind) VALUES($id,$session,$kind)",("$id",action.ToString("D")),("$session",session.ToString("D")),("$kind",kind.ToString()));using var probe=SessionStatisticsSql.Command(db,tx,"SELECT session_id,kind FROM rcd_stats_v1_actions WHERE action_id=$id",("$id",action.ToString("D")));using var reader=probe.ExecuteReader();if(!reader.Read()||reader.GetString(0)!=session.ToString("D")||reader.GetString(1)!=kind.ToString())throw new InvalidDataException("Session activity did not persist exactly.");RequireState(db,tx,state);});return true;});
 /// <summary>
 /// Read throws unless statistics are adopted and agree with usage, so accrual never runs for an
 /// unpaired session.
 /// </summary>
 internal UsageTickResult Accrue(Guid session,long sequence,double deltaSeconds,DateTimeOffset occurredAt,IReadOnlyList<UsageMovement> movements)=>database.ExecuteExclusive(()=>{Read(session);return usage.Accrue(session,sequence,deltaSeconds,occurredAt,movements);});
 /// <summary>
 /// Calling End again returns the same delivery. FinalPayload is built after EndedAt is set,
 /// because Write needs it, and before Save, so the stored state carries the payload, change id and
 /// end time together.
 /// </summary>
 internal QueuedSessionStatistics End(Guid session,DateTimeOffset now)=>database.ExecuteExclusive(()=>{UsageJson.RequireUtc(now);var state=Read(session);if(state.EndedAt is not null)return Delivery(state);state.EndedAt=now;state.ChangeId=Guid.NewGuid();state.FinalPayload=SessionStatisticsPayload.Write(state);usage.End(session,now,(db,tx,_)=>{Save(db,tx,state);WriteLog(db,tx,state);Queue(db,tx,state);RequireState(db,tx,state);RequireTerminal(db,tx,state);});return Delivery(state);});
 /// <summary>
 /// Sessions are returned in rowid order and each is re-read through Read, so one inconsistent or
 /// malformed session makes the whole call throw.
 /// </summary>
 internal IReadOnlyList<QueuedSessionStatistics> Pending()=>database.ExecuteExclusive(()=>database.Read(db=>{using var c=SessionStatisticsSql.Command(db,null,"SELECT session_id FROM rcd_stats_v1_sessions ORDER BY rowid");using var r=c.ExecuteReader();var sessions=new List<Guid>();while(r.Read()){if(!Guid.TryParseExact(r.GetString(0),"D",out var id)||id==Guid.Empty)throw new InvalidDataException("Statistics session key is malformed.");sessions.Add(id);}return sessions;}).Select(Read).Where(state=>state.EndedAt is not null&&!state.Acknowledged).Select(Delivery).ToArray());
 /// <summary>
 /// The identity check comes before the Acknowledged check. A repeated correct acknowledgement
 /// returns false, while a wrong change id or digest throws even afterwards. Removing the queue row
 /// and saving Acknowledged happen in one commit, and RequireTerminal then requires the row to be
 /// gone.
 /// </summary>
 internal bool Acknowledge(Guid session,Guid change,string digest)=>database.ExecuteExclusive(()=>{var state=Read(session);var delivery=Delivery(state);if(delivery.ChangeId!=change||delivery.PayloadSha256!=digest)throw new InvalidDataException("Statistics acknowledgement identity conflicts.");if(state.Acknowledged)return false;state.Acknowledged=true;Commit((db,tx)=>{SessionStatisticsSql.WriteOne(db,tx,"DELETE FROM pending_changes WHERE id=$id",("$id",change.ToString("D")));Save(db,tx,state);RequireTerminal(db,tx,state);});return true;});
 /// <summary>
 /// Returns null when no row exists. Re-serialising must reproduce the stored text exactly, so
 /// differently formatted or hand-edited JSON is rejected as well as invalid state.
 /// </summary>
 private SessionStatisticsState? Load(SqliteConnection db,Guid session,SqliteTransaction? tx=null){using var c=SessionStatisticsSql.Command(db,tx,"SELECT state_json FROM rcd_stats_v1_sessions WHERE session_id=$id",("$id",session.ToString("D")));var value=c.ExecuteScalar();if(value is null)return null;if(value is not string text)throw new InvalidDataException("Statistics state is not text.");var state=UsageJson.Read<SessionStatisticsState>(text);state.Validate(layout,session);if(UsageJson.Write(state)!=text)throw new InvalidDataException("Statistics state is not canonical.");return state;}
 private void VerifyUsage(SessionStatisticsState state){var usageState=usage.Read(state.SessionId);if(usageState.BindingId!=state.BindingId||usageState.StartedAt!=state.StartedAt||usageState.EndedAt!=state.EndedAt)throw new InvalidDataException("Usage and statistics tracking disagree; state is preserved.");}
 /// <summary>
 /// Upserts by session id, so the first Save inserts and later saves replace the JSON.
 /// </summary>
 private void Save(SqliteConnection db,SqliteTransaction tx,SessionStatisticsState state){state.Validate(layout,state.SessionId);SessionStatisticsSql.WriteOne(db,tx,"INSERT INTO rcd_stats_v1_sessions(session_id,state_json) VALUES($id,$state) ON CONFLICT(session_id) DO UPDATE SET state_json=excluded.state_json",("$id",state.SessionId.ToString("D")),("$state",UsageJson.Write(state)));RequireState(db,tx,state);}
 /// <summary>
 /// Compares serialised forms, so any field that fails to round-trip through storage fails the
 /// write.
 /// </summary>
 private void RequireState(SqliteConnection db,SqliteTransaction tx,SessionStatisticsState expected){if(UsageJson.Write(Load(db,expected.SessionId,tx)!)!=UsageJson.Write(expected))throw new InvalidDataException("Statistics state did not persist exactly.");}
 /// <summary>
 /// The digest is taken over the exact payload text, and Acknowledge must present the same value.
 /// </summary>
 private static QueuedSessionStatistics Delivery(SessionStatisticsState state)=>state.FinalPayload is null||state.ChangeId is null?throw new InvalidDataException("Statistics are not finalized."):new(state.SessionId,state.ChangeId.Value,state.FinalPayload,UsageJson.Digest(state.FinalPayload));
 /// <summary>
 /// Rejects rows with a non-integer or negative sequence, then takes the maximum plus one. An empty
 /// table gives 1, and a maximum of 7 gives 8. The change type is fixed at 2.
 /// </summary>
 private static void Queue(SqliteConnection db,SqliteTransaction tx,SessionStatisticsState state){using var lastCommand=SessionStatisticsSql.Command(db,tx,"SELECT 1 FROM pending_changes WHERE typeof(sequence)!='integer' OR sequence<0 LIMIT 1");if(lastCommand.ExecuteScalar()!=null)throw new InvalidDataException("Pending change order is malformed.");using var last=SessionStatisticsSql.Command(db,tx,"SELECT COALESCE(MAX(sequence),0) FROM pending_changes");var sequence=checked((long)last.ExecuteScalar()!+1);SessionStatisticsSql.WriteOne(db,tx,"INSERT INTO pending_changes(id,change_type,payload_json,created_at,sequence) VALUES($id,2,$payload,$at,$sequence)",("$id",state.ChangeId!.Value.ToString("D")),("$payload",state.FinalPayload!),("$at",SessionStatisticsPayload.Timestamp(state.EndedAt!.Value)),("$sequence",sequence));}
 /// <summary>
 /// total_scale_miles is always written as 0, matching the payload's totalScaleMiles.
 /// </summary>
 private static void WriteLog(SqliteConnection db,SqliteTransaction tx,SessionStatisticsState state)=>SessionStatisticsSql.WriteOne(db,tx,"""
INSERT INTO session_logs(id,layout_id,started_at,ended_at,duration_minutes,turnouts_thrown,routes_set,trains_operated,total_scale_miles)
VALUES($id,$layout,$start,$end,$minutes,$turnouts,$routes,$trains,0)
""",("$id",state.SessionId.ToString("D")),("$layout",state.LayoutId.ToString("D")),("$start",SessionStatisticsPayload.Timestamp(state.StartedAt)),("$end",SessionStatisticsPayload.Timestamp(state.EndedAt!.Value)),("$minutes",(double)state.DurationMinutes),("$turnouts",state.TurnoutsThrown),("$routes",state.RoutesSet),("$trains",state.TrainsOperated));
 /// <summary>
 /// Requires exactly one log row whose every column equals the state. The trailing Read must find
 /// no second row.
 /// </summary>
 private static void RequireTerminal(SqliteConnection db,SqliteTransaction? tx,SessionStatisticsState state){using(var log=SessionStatisticsSql.Command(db,tx,"SELECT layout_id,started_at,ended_at,duration_minutes,turnouts_thrown,routes_set,trains_operated,total_scale_miles FROM session_logs WHERE id=$id",("$id",state.SessionId.ToString("D")))){using var logReader=log.ExecuteReader();if(!logReader.Read()||logReader.GetString(0)!=state.LayoutId.ToString("D")||logReader.GetString(1)!=SessionStatisticsPayload.Timestamp(state.StartedAt)||logReader.GetString(2)!=SessionStatisticsPayload.Timestamp(state.EndedAt!.Value)||logReader.GetDouble(3)!=(double)state.DurationMinutes||logReader.GetInt64(4)!=state.TurnoutsThrown||logReader.GetInt64(5)!=state.RoutesSet||logReader.GetInt64(6)!=state.TrainsOperated||logReader.GetDouble(7)!=0||logReader.Read())throw new InvalidDataException("Terminal session log does not match its statistics.");}
// An acknowledged state must have no queue row. Otherwise there must be exactly one row of type 2
// with the identical payload and a positive integer sequence.
using var command=SessionStatisticsSql.Command(db,tx,"SELECT change_type,payload_json,sequence,typeof(sequence) FROM pending_changes WHERE id=$id",("$id",state.ChangeId!.Value.ToString("D")));using var reader=command.ExecuteReader();if(state.Acknowledged&&reader.Read())throw new InvalidDataException("Acknowledged statistics remain queued.");if(!state.Acknowledged&&(!reader.Read()||reader.GetInt64(0)!=2||reader.GetString(1)!=state.FinalPayload||reader.GetInt64(2)<=0||reader.GetString(3)!="integer"||reader.Read()))throw new InvalidDataException("Final statistics have no exact pending change.");}
 /// <summary>
 /// BeforeCommit fires inside the commit callback after all writes. AfterCommit fires only once
 /// database.Commit has returned without throwing.
 /// </summary>
 private void Commit(Action<SqliteConnection,SqliteTransaction> write){database.Commit((db,tx)=>{write(db,tx);checkpoint?.Invoke(UsageCommitCheckpoint.BeforeCommit);});checkpoint?.Invoke(UsageCommitCheckpoint.AfterCommit);}
}
internal static class SessionStatisticsPayload
{
 /// <summary>
 /// Only ended statistics yield a payload. Field order here fixes the JSON text, and with it the
 /// digest used for acknowledgement.
 /// </summary>
 internal static string Write(SessionStatisticsState state)=>state.EndedAt is null?throw new InvalidDataException("Running statistics have no terminal payload.") : UsageJson.Write(new {sessionId=state.SessionId,layoutId=state.LayoutId,startedAt=Timestamp(state.StartedAt),endedAt=Timestamp(state.EndedAt.Value),durationMinutes=state.DurationMinutes,turnoutsThrown=state.TurnoutsThrown,routesSet=state.RoutesSet,trainsOperated=state.TrainsOperated,totalScaleMiles=0m});
 /// <summary>
 /// The fff specifier truncates to milliseconds and the Z is a literal, so the value's own clock
 /// time is written unchanged; the same text must match between payload, log and queue.
 /// </summary>
 internal static string Timestamp(DateTimeOffset value)=>value.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",CultureInfo.InvariantCulture);
}
