/*
 * Stores per-locomotive speed-profile libraries in the design database, and layout checkpoints,
 * final sessions, pending cloud saves and switch-throw counts in the state database. Each write
 * passes a byte estimate to WriteAsync and runs in one SQLite transaction. That transaction
 * commits only after its revision, identity and capacity checks pass; a throw before Commit leaves
 * the using-scoped transaction to roll back. Callers supply the catalog, library or state revision
 * they last saw, and a mismatch fails the write instead of overwriting. Reads decode stored JSON
 * payloads and reject any whose decoded identity disagrees with the row's indexed columns.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileStore : IAsyncDisposable
{
 /// <summary>
 /// Only the two ids are checked here. Revision checks, the write and the catalog bump all happen
 /// in WriteLibraryAsync, with library.Select(variantId) as the change to apply.
 /// </summary>
 internal Task<NativeLocomotiveSpeedWriteResult> SelectLocomotiveSpeedVariantAsync(Guid locomotiveId,Guid variantId,long expectedCatalogRevision,long expectedLibraryRevision,CancellationToken cancellationToken=default)
 {
  if(locomotiveId==Guid.Empty)throw new InvalidDataException("native_speed_profile_locomotive_invalid");
  if(variantId==Guid.Empty)throw new InvalidDataException("native_speed_profile_selection_invalid");
  return WriteLibraryAsync(
   524544L,
   current=>current.Select(variantId),locomotiveId,expectedCatalogRevision,expectedLibraryRevision,cancellationToken);
 }
 /// <summary>
 /// Runs an optimistic read-modify-write of one locomotive's library. It reads the catalog revision
 /// and the stored library inside the transaction, checks both against the caller's expected
 /// values, and applies the change. If the library changed, it upserts the row, rechecks capacity
 /// and advances the catalog revision by one. Negative expected revisions are rejected before any
 /// work is queued.
 /// </summary>
 private Task<NativeLocomotiveSpeedWriteResult> WriteLibraryAsync(long admittedBytes,Func<NativeLocomotiveSpeedLibrary,NativeLocomotiveSpeedLibrary> apply,Guid locomotiveId,long expectedCatalogRevision,long expectedLibraryRevision,CancellationToken cancellationToken)
 {
  if(expectedCatalogRevision<0||expectedLibraryRevision<0)throw new InvalidDataException("native_speed_profile_library_revision_conflict");
  return WriteAsync(admittedBytes,()=>{
   using SqliteTransaction transaction=design.BeginTransaction();
   var catalogRevision=RequireCatalogRevision(design,transaction);
   // Rejecting long.MaxValue keeps catalogRevision+1 below from overflowing.
   if(catalogRevision!=expectedCatalogRevision||catalogRevision==long.MaxValue)
    throw new InvalidDataException("organization_catalog_revision_conflict");
   // A locomotive with no stored row reads as an empty library, so its first write compares
   // against that library's revision.
   var current=ReadLibrary(design,transaction,locomotiveId);
   if(current.LibraryRevision!=expectedLibraryRevision)
    throw new InvalidDataException("native_speed_profile_library_revision_conflict");
   var next=apply(current);
   // The apply function signals "no change" by returning the same instance. The transaction then
   // commits without writing, and the result reports the unchanged catalog revision.
   if(ReferenceEquals(next,current))
   {
    transaction.Commit();
    return new NativeLocomotiveSpeedWriteResult(catalogRevision,current);
   }
   WriteLibraryRow(transaction,next);
   // Capacity is checked after the upsert so the new payload's size counts. Exceeding a limit
   // throws before Commit, so the write is discarded.
   RequireLibraryCapacity(transaction);
   // Every effective library write moves the shared catalog revision forward, e.g. from 7 to 8.
   // Another caller still holding 7 then fails the check above.
   Execute(design,transaction,"UPDATE catalog SET revision=$revision WHERE singleton=1",("$revision",catalogRevision+1));
   transaction.Commit();
   return new NativeLocomotiveSpeedWriteResult(catalogRevision+1,next);
  },cancellationToken);
 }
 /// <summary>
 /// Merges package libraries into stored ones within the caller's transaction. Locomotives whose
 /// braking-run variant was kept are appended to kept. Only changed libraries are rewritten, and
 /// the catalog revision is not touched here.
 /// </summary>
 private void MergePackageSpeedLibraries(SqliteTransaction transaction,ImmutableArray<NativeLocomotiveSpeedLibrary> libraries,ImmutableArray<Guid>.Builder kept)
 {
  if(libraries.IsDefaultOrEmpty)return;
  // This is the same 4096 cap that RequireLibraryCapacity applies to stored rows.
  if(libraries.Length>4096)throw new InvalidDataException("native_speed_profile_capacity");
  var seen=new HashSet<Guid>();
  foreach(var package in libraries)
  {
   // Each package must belong to this organization, name a non-empty locomotive, and appear at
   // most once. The seen set catches duplicates within one array.
   if(package is null||package.OrganizationId!=OrganizationId||package.LocomotiveId==Guid.Empty||!seen.Add(package.LocomotiveId))
    throw new InvalidDataException("native_speed_profile_payload_invalid");
   var merge=ReadLibrary(design,transaction,package.LocomotiveId).MergePackage(package);
   if(merge.KeptForBraking){kept.Add(package.LocomotiveId);System.Diagnostics.Trace.TraceWarning("native_speed_profile_kept_for_braking locomotive={0:D}: a braking run measured here keeps its variant; the package's change to it was not applied",package.LocomotiveId);}
   if(merge.Changed)WriteLibraryRow(transaction,merge.Library);
  }
  // Capacity is checked once, after all rows are written, so the combined result is measured.
  RequireLibraryCapacity(transaction);
 }
 /// <summary>
 /// Upserts by locomotive_id and replaces both revision and payload. The revision column mirrors
 /// the revision inside the JSON, which ReadLibraryRow later requires to match.
 /// </summary>
 private void WriteLibraryRow(SqliteTransaction transaction,NativeLocomotiveSpeedLibrary library)=>
  Execute(design,transaction,"""
  INSERT INTO locomotive_speed_profiles VALUES($locomotive,$revision,$payload)
  ON CONFLICT(locomotive_id) DO UPDATE SET revision=excluded.revision,payload=excluded.payload
  """,("$locomotive",library.LocomotiveId.ToString("D")),("$revision",library.LibraryRevision),
  ("$payload",NativeLocomotiveSpeedJson.Serialize(library)));
 /// <summary>
 /// Limits the library table to 4096 rows and to the byte total that LibrarySizeSql reports.
 /// </summary>
 private void RequireLibraryCapacity(SqliteTransaction transaction)
 {
  if(Scalar(design,transaction,"SELECT COUNT(*) FROM locomotive_speed_profiles")>4096||
   Scalar(design,transaction,LibrarySizeSql)>33554432L)
    throw new InvalidDataException("native_speed_profile_capacity");
 }
 /// <summary>
 /// Returns every stored library, ordered by locomotive id, together with the catalog revision read
 /// in the same transaction. Callers can later pass that revision as the expected catalog revision.
 /// </summary>
 private NativeLocomotiveSpeedLibrarySnapshot ReadLocomotiveSpeedProfiles(SqliteConnection db,SqliteTransaction transaction)
 {
  var revision=RequireCatalogRevision(db,transaction);
  if(Scalar(db,transaction,"SELECT COUNT(*) FROM locomotive_speed_profiles")>4096||
   Scalar(db,transaction,LibrarySizeSql)>33554432L)
    throw new InvalidDataException("native_speed_profile_capacity");
  var libraries=ImmutableArray.CreateBuilder<NativeLocomotiveSpeedLibrary>();
  // Asking for 4097 rows lets a row beyond the 4096 cap be seen and rejected in the loop instead
  // of silently dropped.
  using var cmd=SessionStatisticsSql.Command(db,transaction,"""
  SELECT locomotive_id,revision,payload FROM locomotive_speed_profiles ORDER BY locomotive_id LIMIT $limit
  """,("$limit",4097));
  using var rows=cmd.ExecuteReader();
  while(rows.Read())
  {
   if(libraries.Count==4096)throw new InvalidDataException("native_speed_profile_capacity");
   libraries.Add(ReadLibraryRow(rows));
  }
  return new NativeLocomotiveSpeedLibrarySnapshot(revision,libraries.ToImmutable());
 }
 private NativeLocomotiveSpeedLibrary ReadLibrary(SqliteConnection db,SqliteTransaction transaction,Guid locomotiveId)
 {
  // LIMIT 2 is enough to detect a duplicated locomotive row without reading the whole table.
  using var cmd=SessionStatisticsSql.Command(db,transaction,"""
  SELECT locomotive_id,revision,payload FROM locomotive_speed_profiles WHERE locomotive_id=$locomotive LIMIT 2
  """,("$locomotive",locomotiveId.ToString("D")));
  using var rows=cmd.ExecuteReader();
  if(!rows.Read())return NativeLocomotiveSpeedLibrary.Empty(OrganizationId,locomotiveId);
  var library=ReadLibraryRow(rows);
  // A second row, or a row whose parsed id differs from the one queried, is treated as corrupt
  // data.
  if(rows.Read()||library.LocomotiveId!=locomotiveId)throw new InvalidDataException("native_speed_profile_payload_invalid");
  return library;
 }
 /// <summary>
 /// Requires the id column in exact "D" format and non-empty. The payload is deserialized for this
 /// organization and locomotive, and its embedded revision must equal the revision column.
 /// </summary>
 private NativeLocomotiveSpeedLibrary ReadLibraryRow(SqliteDataReader rows)
 {
  if(!Guid.TryParseExact(rows.GetString(0),"D",out var locomotiveId)||locomotiveId==Guid.Empty)throw new InvalidDataException("native_speed_profile_payload_invalid");
  var revision=rows.GetInt64(1);
  var library=NativeLocomotiveSpeedJson.Deserialize(rows.GetString(2),OrganizationId,locomotiveId);
  if(library.LibraryRevision!=revision)throw new InvalidDataException("native_speed_profile_payload_invalid");
  return library;
 }
 /// <summary>
 /// Reads the catalog singleton's revision. Negative values are reported as a revision conflict.
 /// </summary>
 private static long RequireCatalogRevision(SqliteConnection db,SqliteTransaction transaction)
 {var revision=Scalar(db,transaction,"SELECT revision FROM catalog WHERE singleton=1");if(revision<0)throw new InvalidDataException("organization_catalog_revision_conflict");return revision;}

 /// <summary>
 /// Returns the newest checkpoint for the layout, optionally restricted to one definition revision,
 /// or null if none exists. Binding DBNull for $definition makes the IS NULL branch true, which
 /// disables that filter.
 /// </summary>
 internal OrganizationStateCheckpoint? ReadState(Guid layoutId,long? definitionRevision=null)
 {RequireLayout(layoutId);return Read(StateFileName,(db,transaction)=>{
 using var cmd=SessionStatisticsSql.Command(db,transaction,"""
 SELECT payload,definition_revision,revision FROM checkpoints WHERE layout_id=$layout
   AND ($definition IS NULL OR definition_revision=$definition) ORDER BY revision DESC LIMIT 1
 """,("$layout",layoutId.ToString("D")),("$definition",definitionRevision??(object)DBNull.Value));
 using var rows=cmd.ExecuteReader();if(!rows.Read())return null;
 var checkpoint=DecodeCheckpoint(rows.GetString(0));
 // The decoded payload must agree with the row's layout, definition revision and revision;
 // otherwise it is rejected.
 if(checkpoint.LayoutId!=layoutId||checkpoint.DefinitionRevision!=rows.GetInt64(1)||checkpoint.Revision!=rows.GetInt64(2))
  throw new InvalidDataException("organization_checkpoint_identity_mismatch");
 return checkpoint;});}
 /// <summary>
 /// Appends the next checkpoint for a layout, plus any final-session record, pending cloud save and
 /// accumulator commit, in one state transaction. It returns the stored revision, which callers
 /// pass back as expectedStateRevision next time.
 /// </summary>
 internal Task<long> SaveStateAsync(OrganizationStateCheckpoint checkpoint,long expectedStateRevision,OrganizationCloudSaveRequest? cloudSave=null,CancellationToken cancellationToken=default,NativeAccumulatorStateCommit? accumulators=null)
 {
  ArgumentNullException.ThrowIfNull(checkpoint);
  // The FinalSession and Statistics records are shallow-copied with "with {}" before the
  // checkpoint is captured for sizing and the deferred write.
  if(checkpoint.FinalSession is { } finalBefore && finalBefore.Statistics is { } statisticsBefore)
   checkpoint=checkpoint with {FinalSession=finalBefore with{Statistics=statisticsBefore with{}}};
  var captured=checkpoint;
  var capturedAccumulators=accumulators??NativeAccumulatorStateCommit.Empty;
  var admitted=StateInputBytes(captured,cloudSave,capturedAccumulators);
  return WriteAsync(admitted,()=>{
  var json=EncodeCheckpoint(captured);RequireLayout(captured.LayoutId);
  // The checkpoint must have been built against the layout's current definition revision.
  if(definitions[captured.LayoutId]!=captured.DefinitionRevision)
   throw new InvalidDataException("organization_definition_revision_conflict");
  // A checkpoint carrying a final session is only accepted together with a cloud save request.
  if(captured.FinalSession is not null&&cloudSave is null)
   throw new InvalidDataException("organization_final_session_cloud_save_required");
  using var transaction=state.BeginTransaction();
  // The current revision is the highest across every definition revision of the layout, or 0 when
  // the layout has no checkpoints.
  var current=Scalar(state,transaction,"SELECT COALESCE(MAX(revision),0) FROM checkpoints WHERE layout_id=$layout",
   ("$layout",captured.LayoutId.ToString("D")));
  var ticks=captured.RuntimeState.CapturedAtUtc!.Value.UtcTicks;
  // With no checkpoints yet, current is 0, so the caller must expect 0 and submit revision 1. The
  // next save then expects 1 and submits 2.
  if(expectedStateRevision!=current||current==long.MaxValue||captured.Revision!=current+1)
   throw new InvalidDataException("organization_state_revision_conflict");
  // The conflict key is (layout, definition revision), so each definition revision keeps one row,
  // and that row is overwritten by newer revisions.
  Execute(state,transaction,"""
  INSERT INTO checkpoints VALUES($layout,$definition,$revision,$captured,$payload)
  ON CONFLICT(layout_id,definition_revision) DO UPDATE SET revision=excluded.revision,captured_ticks=excluded.captured_ticks,payload=excluded.payload
  """,("$layout",captured.LayoutId.ToString("D")),("$definition",captured.DefinitionRevision),
   ("$revision",captured.Revision),("$captured",ticks),("$payload",json));
  // The final session row stores the same checkpoint JSON, keyed by its operations, gameplay and
  // creation-request ids.
  if(captured.FinalSession is { } finalSession)Execute(state,transaction,"""
  INSERT INTO final_sessions VALUES($session,$gameplay,$request,$layout,$revision,$payload)
  """,("$session",finalSession.Session.OpsSessionId.ToString("D")),("$gameplay",finalSession.Session.GameplaySessionId.ToString("D")),
   ("$request",finalSession.Session.CreationRequestId.ToString("D")),("$layout",captured.LayoutId.ToString("D")),
   ("$revision",captured.Revision),("$payload",json));
  if(cloudSave is not null)
  {
   Execute(state,transaction,"INSERT INTO cloud_saves VALUES($id,$layout,$revision,$remote,$payload,NULL)",
    ("$id",cloudSave.Id.ToString("D")),("$layout",captured.LayoutId.ToString("D")),("$revision",captured.Revision),
    ("$remote",(object?)cloudSave.ExpectedRemoteRevision??DBNull.Value),("$payload",json));
   // The save is refused when more than 64 saves are unacknowledged or pending payloads exceed the
   // byte cap. Acknowledged rows have payload set to NULL, so they add nothing to the sum.
   if(Scalar(state,transaction,"SELECT COUNT(*) FROM cloud_saves WHERE acknowledged_remote_revision IS NULL")>64||
    Scalar(state,transaction,"SELECT COALESCE(SUM(length(CAST(payload AS BLOB))),0) FROM cloud_saves")>134217728)
    throw new InvalidDataException("organization_pending_save_limit");
  }
  // The measured accumulator commit lands in this same transaction as the
  // checkpoint and its pending save.
  WriteAccumulatorCommit(transaction,captured.LayoutId,capturedAccumulators);
  transaction.Commit();return captured.Revision;},cancellationToken);
 }
 /// <summary>
 /// The SQL narrows rows by comparing 36 characters of payload text after the "finalSession" key
 /// with the session id. The decoded checkpoint's OpsSessionId is then required to match; a
 /// mismatch throws instead of returning null.
 /// </summary>
 internal OrganizationStateCheckpoint? ReadFinalSession(Guid layoutId,Guid sessionId){RequireLayout(layoutId);return Read(StateFileName,(db,transaction)=>{
  using var cmd=SessionStatisticsSql.Command(db,transaction,"""
  SELECT payload,definition_revision,revision FROM checkpoints
  WHERE layout_id=$layout AND CAST(CAST(substr(payload,instr(payload,'\"finalSession\":')+16,36) AS BLOB) AS TEXT)=$session
  """,("$layout",layoutId.ToString("D")),("$session",sessionId.ToString("D")));
  using var rows=cmd.ExecuteReader();if(!rows.Read())return null;var c=DecodeCheckpoint(rows.GetString(0));
  if(c is {FinalSession.Session.OpsSessionId:var item} && item==sessionId)return c;throw new InvalidDataException("organization_final_session_identity_mismatch");});}
 /// <summary>
 /// Lists final sessions from their own table, ordered by session id. Each payload's layout,
 /// revision and session id must match its row.
 /// </summary>
 internal ImmutableArray<OrganizationFinalSession> ReadFinalSessions(Guid layoutId){RequireLayout(layoutId);return Read(StateFileName,(db,transaction)=>{var builder=ImmutableArray.CreateBuilder<OrganizationFinalSession>();
  using var cmd=SessionStatisticsSql.Command(db,transaction,
   "SELECT session_id,state_revision,payload FROM final_sessions WHERE layout_id=$layout ORDER BY session_id",
   ("$layout",layoutId.ToString("D")));using var rows=cmd.ExecuteReader();while(rows.Read()){var checkpoint=DecodeCheckpoint(rows.GetString(2));if(checkpoint.LayoutId!=layoutId||checkpoint.Revision!=rows.GetInt64(1)||checkpoint.FinalSession?.Session.OpsSessionId.ToString("D")!=rows.GetString(0))throw new InvalidDataException("organization_final_session_identity_mismatch");builder.Add(checkpoint.FinalSession);}
  return builder.ToImmutable();});}
 /// <summary>
 /// Returns up to limit (1 to 16) unacknowledged saves, oldest rowid first. Each layout is checked
 /// with RequireLayout, each payload is decoded and checked, and any stored expected remote
 /// revision is validated as text of at most 512 characters.
 /// </summary>
 internal ImmutableArray<OrganizationPendingCloudSave> ReadPendingSaves(int limit=8){ if(limit is<1 or >16) throw new ArgumentOutOfRangeException(nameof(limit)); return Read(StateFileName,(db,transaction)=>{
  var builder=ImmutableArray.CreateBuilder<OrganizationPendingCloudSave>();
  using var cmd=SessionStatisticsSql.Command(db,transaction,"""
  SELECT id,layout_id,state_revision,expected_remote_revision,payload FROM cloud_saves
  WHERE acknowledged_remote_revision IS NULL ORDER BY rowid LIMIT $limit
  """,("$limit",limit));using var rows=cmd.ExecuteReader();while(rows.Read()){var id=Guid.Parse(rows.GetString(0));var layout=Guid.Parse(rows.GetString(1));RequireLayout(layout);var payload=rows.GetString(4);
  var checkpoint=DecodeCheckpoint(payload);
  if(id==Guid.Empty||checkpoint.LayoutId!=layout||checkpoint.Revision!=rows.GetInt64(2))throw new InvalidDataException("organization_pending_save_identity_mismatch");
  var expected=rows.IsDBNull(3)?null:rows.GetString(3);if(expected is not null)Text(expected,512,"organization_remote_revision_invalid",false);
  builder.Add(new OrganizationPendingCloudSave(id,OrganizationId,layout,checkpoint.Revision,expected,payload));}
  return builder.ToImmutable();});}
 /// <summary>
 /// Picks the acknowledged save with the highest state revision for the layout, or null if none has
 /// been acknowledged.
 /// </summary>
 internal OrganizationCloudSaveAcknowledgement? ReadLatestAcknowledgement(Guid layoutId){RequireLayout(layoutId);return Read(StateFileName,(db,transaction)=>{using var cmd=SessionStatisticsSql.Command(db,transaction,"""
  SELECT id,state_revision,expected_remote_revision,acknowledged_remote_revision FROM cloud_saves
  WHERE layout_id=$layout AND acknowledged_remote_revision IS NOT NULL ORDER BY state_revision DESC LIMIT 1
  """,("$layout",layoutId.ToString("D")));using var rows=cmd.ExecuteReader();if(!rows.Read())return null;var remote=rows.GetString(3);Text(remote,512,"organization_remote_revision_invalid",false);
  return new OrganizationCloudSaveAcknowledgement(Guid.Parse(rows.GetString(0)),OrganizationId,layoutId,rows.GetInt64(1),rows.IsDBNull(2)?null:rows.GetString(2),remote);});}
 /// <summary>
 /// Marks a pending save as accepted remotely. Repeating the same acknowledgement succeeds without
 /// changes, while a different remote revision for an already acknowledged save is a mismatch.
 /// </summary>
 internal Task AcknowledgeCloudSaveAsync(OrganizationCloudSaveAcknowledgement acknowledgement,CancellationToken cancellationToken=default){
  ArgumentNullException.ThrowIfNull(acknowledgement);RequireScope(acknowledgement.OrganizationId,acknowledgement.LayoutId);Text(acknowledgement.RemoteRevision,512,"organization_remote_revision_invalid",false);if(acknowledgement.ExpectedRemoteRevision is not null)Text(acknowledgement.ExpectedRemoteRevision,512,"organization_remote_revision_invalid",false);
  // The byte estimate is 256 plus six per character of the remote revision strings. For example, a
  // 40-character remote revision with no expected revision gives 256+240=496.
  var admitted=256L+(acknowledgement.RemoteRevision.Length+(acknowledgement.ExpectedRemoteRevision?.Length??0))*6L;
  // The stored layout, state revision and expected remote revision must all equal the
  // acknowledgement's values. The first acknowledgement clears the payload, which also frees room
  // under the pending-save byte cap.
  return WriteAsync(admitted,()=>{using var transaction=state.BeginTransaction();using var cmd=SessionStatisticsSql.Command(state,transaction,"SELECT layout_id,state_revision,expected_remote_revision,acknowledged_remote_revision FROM cloud_saves WHERE id=$id",("$id",acknowledgement.Id.ToString("D")));string? existing;using(var rows=cmd.ExecuteReader()){if(!rows.Read()||rows.GetString(0)!=acknowledgement.LayoutId.ToString("D")||rows.GetInt64(1)!=acknowledgement.StateRevision||(rows.IsDBNull(2)?null:rows.GetString(2))!=acknowledgement.ExpectedRemoteRevision)throw new InvalidDataException("organization_cloud_acknowledgement_mismatch");existing=rows.IsDBNull(3)?null:rows.GetString(3);}if(existing is not null&&existing!=acknowledgement.RemoteRevision)throw new InvalidDataException("organization_cloud_acknowledgement_mismatch");if(existing is null)Execute(state,transaction,"UPDATE cloud_saves SET payload=NULL,acknowledged_remote_revision=$remote WHERE id=$id",("$remote",acknowledgement.RemoteRevision),("$id",acknowledgement.Id.ToString("D")));transaction.Commit();return true;},cancellationToken);
 }
 /// <summary>
 /// Reads all counts for the layout, capped at MaximumSwitchThrowRows.
 /// </summary>
 internal ImmutableArray<OrganizationSwitchThrowCount> ReadSwitchThrowCounts(Guid layoutId)=>ReadSwitchThrows(layoutId,false,MaximumSwitchThrowRows);
 /// <summary>
 /// Reads only switches whose throws exceed their reported throws, at most limit rows (1 to 500).
 /// </summary>
 internal ImmutableArray<OrganizationSwitchThrowCount> ReadUnreportedSwitchThrows(Guid layoutId,int limit)
 {
  if(limit is<1 or>500)throw new ArgumentOutOfRangeException(nameof(limit));
  return ReadSwitchThrows(layoutId,true,limit);
 }
 /// <summary>
 /// Builds counts ordered by switch cell id, with ticks read as UTC. Each row must have a non-empty
 /// switch id, a graph node id that is null or non-empty, and 0 ≤ reported ≤ throws.
 /// </summary>
 private ImmutableArray<OrganizationSwitchThrowCount> ReadSwitchThrows(Guid layoutId,bool unreportedOnly,int limit)
 {
  RequireLayout(layoutId);
  return Read(StateFileName,(db,transaction)=>{var builder=ImmutableArray.CreateBuilder<OrganizationSwitchThrowCount>();
   using var cmd=SessionStatisticsSql.Command(db,transaction,"""
   SELECT switch_cell_id,graph_node_id,throws,last_thrown_ticks,reported_throws,last_reason FROM switch_throw_counts
   WHERE layout_id=$layout AND ($unreported=0 OR throws>reported_throws) ORDER BY switch_cell_id LIMIT $limit
   """,("$layout",layoutId.ToString("D")),("$unreported",unreportedOnly?1:0),("$limit",limit));using var rows=cmd.ExecuteReader();
   while(rows.Read()){var item=new OrganizationSwitchThrowCount(layoutId,Guid.Parse(rows.GetString(0)),rows.IsDBNull(1)?null:Guid.Parse(rows.GetString(1)),rows.GetInt64(2),rows.IsDBNull(3)?null:new DateTimeOffset(rows.GetInt64(3),TimeSpan.Zero),rows.GetInt64(4),rows.IsDBNull(5)?null:rows.GetString(5));if(item.SwitchCellId==Guid.Empty||item.GraphNodeId==Guid.Empty||item.Throws<0||item.ReportedThrows<0||item.ReportedThrows>item.Throws)throw new InvalidDataException("organization_switch_throw_invalid");
   builder.Add(item);}
   return builder.ToImmutable();});
 }
}
