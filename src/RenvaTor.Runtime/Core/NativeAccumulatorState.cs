/*
 * Holds one organization and layout's accumulator rows and reset generations as an immutable
 * snapshot, seeded from a catalog and optionally overlaid with restored values. Changes use two
 * steps: Prepare or PrepareReset builds a candidate next snapshot outside the lock from a captured
 * revision, and Commit installs it only if the owner epoch and revision still match and the
 * prepared object is unused. After EnableHistoryRecording, prepared changes also rewrite the
 * history JSON of each touched organization-scoped row. Retire makes later preparation throw and
 * later commits report a retired result.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
namespace RenvaTor.Runtime.Core;
internal sealed class NativeAccumulatorState : IDisposable{
/// <summary>
/// Caps Prepare batches; PrepareReset applies its own limit of 65536 keys.
/// </summary>
internal const int MaximumBatchSize=256;
/// <summary>
/// The committed state, replaced as a whole under gate rather than edited, so Capture can hand out
/// the reference.
/// </summary>
private NativeAccumulatorSnapshot snapshot;
private bool retired;
private bool recording;
private readonly object gate=new();
/// <summary>
/// Private token passed into every prepared mutation; Commit checks it through BelongsTo to reject
/// objects prepared by another instance.
/// </summary>
private readonly object preparationIdentity=new();
/// <summary>
/// Every catalog row with an organization or layout set must match this owner. Each row starts at
/// reset generation 0 and the snapshot at revision 1, and a duplicate catalog address makes the
/// builder's Add throw.
/// </summary>
internal NativeAccumulatorState(NativeAccumulatorCatalog catalog,Guid ownerEpoch,Guid organizationId,Guid layoutId,NativeAccumulatorRestore? restore=null){
ArgumentNullException.ThrowIfNull(catalog);
if(ownerEpoch==Guid.Empty)throw new ArgumentException("Owner epoch is required.",nameof(ownerEpoch));
if(organizationId==Guid.Empty)throw new ArgumentException("Organization id is required.",nameof(organizationId));
if(layoutId==Guid.Empty)throw new ArgumentException("Layout id is required.",nameof(layoutId));
ImmutableDictionary<NativeAccumulatorKey,NativeAccumulatorRow>.Builder rows=ImmutableDictionary.CreateBuilder<NativeAccumulatorKey,NativeAccumulatorRow>();
ImmutableDictionary<NativeAccumulatorKey,long>.Builder generations=ImmutableDictionary.CreateBuilder<NativeAccumulatorKey,long>();
foreach(NativeAccumulatorRow row in catalog.Rows){
if((row.OrganizationId is{} rowOrganization&&rowOrganization!=organizationId)||(row.LayoutId is{} rowLayout&&rowLayout!=layoutId))throw Invalid("accumulator_scope_invalid");
rows.Add(row.Address,row);
generations.Add(row.Address,0);
}
// Runs after catalog seeding so restored values replace the seeded ones.
if(restore is not null)Overlay(rows,generations,catalog,restore,organizationId,layoutId);
snapshot=new NativeAccumulatorSnapshot(ownerEpoch,1,organizationId,layoutId,catalog.SourcePresent,catalog.SourceSha256,rows.ToImmutable(),generations.ToImmutable());
}
/// <summary>
/// Does nothing if recording is already on. It validates existing history, starts history for rows
/// lacking it, and bumps the revision so mutations prepared earlier become stale and cannot commit
/// without history.
/// </summary>
internal void EnableHistoryRecording(DateTimeOffset recordingStartUtc){
// Only zero-offset timestamps are accepted, as in Prepare and PrepareReset.
if(recordingStartUtc.Offset!=TimeSpan.Zero)throw Invalid("accumulator_timestamp_invalid");
lock(gate){
if(retired)throw Invalid("accumulator_owner_retired");
if(recording)return;
if(snapshot.Revision==long.MaxValue)throw Invalid("accumulator_revision_exhausted");
ImmutableDictionary<NativeAccumulatorKey,NativeAccumulatorRow>.Builder rows=snapshot.Rows.ToBuilder();
foreach(KeyValuePair<NativeAccumulatorKey,NativeAccumulatorRow> entry in snapshot.Rows){
NativeAccumulatorRow row=entry.Value;
// Rows with no organization, or another organization, keep no history.
if(row.OrganizationId is not{} organization||organization!=snapshot.OrganizationId)continue;
// The result is ignored; a missing entry leaves the generation at 0.
snapshot.TryGetResetGeneration(entry.Key,out long generation);
NativeAccumulatorHistoryKind kind=NativeAccumulatorHistory.TryRead(row.HistoryJson,out NativeAccumulatorHistory? history);
switch(kind){
case NativeAccumulatorHistoryKind.Invalid:
    throw Invalid("accumulator_history_invalid");
case NativeAccumulatorHistoryKind.Present when history is null||!history.AgreesWith(row.Value,generation):
    throw Invalid("accumulator_history_invalid");
case NativeAccumulatorHistoryKind.Present:
    break;
// Any other kind starts a history from the row's current value and generation, passing its
// existing JSON through.
default:
    NativeAccumulatorHistory initialized=NativeAccumulatorHistory.Start(
        recordingStartUtc,
        row.Value,
        generation,
        row.HistoryJson);
    rows[entry.Key]=WithHistory(row,initialized.Write());
    break;
}
}
// The MaxValue check above keeps this checked increment from overflowing.
snapshot=new NativeAccumulatorSnapshot(
    snapshot.OwnerEpoch,
    checked(snapshot.Revision+1),
    snapshot.OrganizationId,
    snapshot.LayoutId,
    snapshot.SourcePresent,
    snapshot.SeedSourceSha256,
    rows.ToImmutable(),
    snapshot.ResetGenerations);
recording=true;
}
}
internal NativeAccumulatorSnapshot Capture(){lock(gate)return snapshot;}
/// <summary>
/// Copies the caller's list and rejects null entries before reading state. Mutations apply in list
/// order, so repeats on one key compound: Set 10 then Add 5 gives 15.
/// </summary>
internal NativeAccumulatorPreparedMutation Prepare(IReadOnlyList<NativeAccumulatorMutation> mutations,DateTimeOffset simulatedUtc){
ArgumentNullException.ThrowIfNull(mutations);
int count=mutations.Count;
if(count is<1 or>MaximumBatchSize)throw Invalid(count<1?"accumulator_batch_empty":"accumulator_batch_limit_exceeded");
if(simulatedUtc.Offset!=TimeSpan.Zero)throw Invalid("accumulator_timestamp_invalid");
NativeAccumulatorMutation[] ordered=new NativeAccumulatorMutation[count];
for(int i=0;i<count;i++)ordered[i]=mutations[i]??throw new ArgumentNullException(nameof(mutations));
NativeAccumulatorSnapshot original;
bool historyEnabled;
// Only the snapshot reference and recording flag are read under the lock; the work runs unlocked
// and Commit detects any interleaved change.
lock(gate){
if(retired)throw Invalid("accumulator_owner_retired");
if(snapshot.Revision==long.MaxValue)throw Invalid("accumulator_revision_exhausted");
original=snapshot;
historyEnabled=recording;
}
ImmutableDictionary<NativeAccumulatorKey,NativeAccumulatorRow>.Builder rows=original.Rows.ToBuilder();
ImmutableDictionary<NativeAccumulatorKey,long>.Builder generations=original.ResetGenerations.ToBuilder();
// A set, so each key gets one history entry for its net change across the batch.
HashSet<NativeAccumulatorKey> touched=[];
foreach(NativeAccumulatorMutation mutation in ordered){
Apply(rows,generations,mutation,simulatedUtc);
touched.Add(mutation.Key);
}
if(historyEnabled)RecordCommittedHistory(original,rows,generations,touched,simulatedUtc);
NativeAccumulatorSnapshot next=new(original.OwnerEpoch,checked(original.Revision+1),original.OrganizationId,original.LayoutId,original.SourcePresent,original.SeedSourceSha256,rows.ToImmutable(),generations.ToImmutable());
// Carries the predecessor revision; nothing changes until Commit succeeds.
return new NativeAccumulatorPreparedMutation(this,preparationIdentity,original.OwnerEpoch,original.Revision,next);
}
/// <summary>
/// Duplicate keys collapse in first-occurrence order, and every key is checked before any reset, so
/// one unknown key fails the whole batch. Each reset zeroes the value and raises the generation by
/// one, for example from 3 to 4.
/// </summary>
internal NativeAccumulatorPreparedMutation PrepareReset(IReadOnlyList<NativeAccumulatorKey> keys,DateTimeOffset simulatedUtc){
ArgumentNullException.ThrowIfNull(keys);
int count=keys.Count;
if(count is<1 or>65536)throw Invalid(count<1?"accumulator_batch_empty":"accumulator_batch_limit_exceeded");
if(simulatedUtc.Offset!=TimeSpan.Zero)throw Invalid("accumulator_timestamp_invalid");
List<NativeAccumulatorKey> ordered=new(count);
HashSet<NativeAccumulatorKey> seen=[];
for(int i=0;i<count;i++){
NativeAccumulatorKey key=keys[i]??throw new ArgumentNullException(nameof(keys));
if(seen.Add(key))ordered.Add(key);
}
NativeAccumulatorSnapshot original;
bool historyEnabled;
lock(gate){
if(retired)throw Invalid("accumulator_owner_retired");
if(snapshot.Revision==long.MaxValue)throw Invalid("accumulator_revision_exhausted");
original=snapshot;
historyEnabled=recording;
}
foreach(NativeAccumulatorKey key in ordered){
if(!original.Rows.ContainsKey(key)||!original.ResetGenerations.TryGetValue(key,out long currentGeneration))throw Invalid("accumulator_key_unknown");
// Rejecting MaxValue here keeps the checked increment in Apply from throwing partway through the
// batch.
if(currentGeneration==long.MaxValue)throw Invalid("accumulator_overflow");
}
ImmutableDictionary<NativeAccumulatorKey,NativeAccumulatorRow>.Builder rows=original.Rows.ToBuilder();
ImmutableDictionary<NativeAccumulatorKey,long>.Builder generations=original.ResetGenerations.ToBuilder();
foreach(NativeAccumulatorKey key in ordered)Apply(rows,generations,NativeAccumulatorMutation.Reset(key),simulatedUtc);
if(historyEnabled)RecordCommittedHistory(original,rows,generations,ordered,simulatedUtc);
NativeAccumulatorSnapshot next=new(
    original.OwnerEpoch,
    checked(original.Revision+1),
    original.OrganizationId,
    original.LayoutId,
    original.SourcePresent,
    original.SeedSourceSha256,
    rows.ToImmutable(),
    generations.ToImmutable());
return new NativeAccumulatorPreparedMutation(this,preparationIdentity,original.OwnerEpoch,original.Revision,next);
}
/// <summary>
/// Checks run in order: retired, foreign, consumed, stale. For example, two preparations at
/// revision 5 both target 6; the first commit wins and the second sees revision 6, not 5, and is
/// stale.
/// </summary>
internal NativeAccumulatorCommitResult Commit(NativeAccumulatorPreparedMutation prepared){
ArgumentNullException.ThrowIfNull(prepared);
lock(gate){
if(retired)return NativeAccumulatorCommitResult.Retired();
if(!prepared.BelongsTo(this,preparationIdentity))return NativeAccumulatorCommitResult.ForeignOwner();
if(prepared.IsConsumed)return NativeAccumulatorCommitResult.Consumed();
if(prepared.OwnerEpoch!=snapshot.OwnerEpoch||prepared.PredecessorRevision!=snapshot.Revision)return NativeAccumulatorCommitResult.Stale();
// Marked consumed before the swap so the same prepared object cannot commit twice.
prepared.MarkConsumed();
snapshot=prepared.Next;
return NativeAccumulatorCommitResult.Committed(snapshot);
}
}
/// <summary>
/// Cannot be undone; Commit then returns a Retired result instead of throwing.
/// </summary>
internal void Retire(){lock(gate)retired=true;}
public void Dispose()=>Retire();
/// <summary>
/// Restored values are skipped when they lack an organization, target another layout, or have no
/// catalog row. A different organization or any differing identity field throws.
/// </summary>
private static void Overlay(ImmutableDictionary<NativeAccumulatorKey,NativeAccumulatorRow>.Builder rows,ImmutableDictionary<NativeAccumulatorKey,long>.Builder generations,NativeAccumulatorCatalog catalog,NativeAccumulatorRestore restore,Guid organizationId,Guid layoutId){
foreach(NativeAccumulatorRestoredValue restored in restore.Values){
// Only organization-scoped rows are restored. A Layout row is restorable
// only when it carries the explicit layout coordinate.
if(restored.OrganizationId is not{} restoredOrganization)continue;
if(restoredOrganization!=organizationId)throw Invalid("accumulator_restore_invalid");
if(restored.Scope=="Layout"&&restored.Address.LayoutId!=layoutId)continue;
if(!catalog.TryGet(restored.Address,out NativeAccumulatorRow current))continue;
if(current.OrganizationId is not{} currentOrganization||currentOrganization!=organizationId
||current.Id!=restored.Id||current.Scope!=restored.Scope||current.Key!=restored.Key
||current.EntityId!=restored.EntityId||current.EntityType!=restored.EntityType
||current.LayoutId!=restored.LayoutId||current.CarrierId!=restored.CarrierId
||current.Address!=restored.Address)throw Invalid("accumulator_restore_invalid");
// Keeps the catalog's identity fields and takes value, timestamp and history from the restore.
rows[current.Address]=new NativeAccumulatorRow(current.Id,current.OrganizationId,current.Key,current.Scope,current.EntityId,current.EntityType,current.LayoutId,current.CarrierId,restored.Value,restored.LastUpdatedSimTime,restored.HistoryJson);
generations[current.Address]=restored.ResetGeneration;
}
}
/// <summary>
/// Set replaces the value and Add or Subtract combine it with the current one, each needing a valid
/// operand. Every mutation stamps LastUpdatedSimTime with simulatedUtc, even if the value is
/// unchanged.
/// </summary>
private static void Apply(ImmutableDictionary<NativeAccumulatorKey,NativeAccumulatorRow>.Builder rows,ImmutableDictionary<NativeAccumulatorKey,long>.Builder generations,NativeAccumulatorMutation mutation,DateTimeOffset simulatedUtc){
if(!rows.TryGetValue(mutation.Key,out NativeAccumulatorRow current)||!generations.TryGetValue(mutation.Key,out long generation))throw Invalid("accumulator_key_unknown");
decimal next;
switch(mutation.Kind){
case NativeAccumulatorMutationKind.Set:RequireOperand(mutation.Operand);next=mutation.Operand;break;
case NativeAccumulatorMutationKind.Add:RequireOperand(mutation.Operand);next=Add(current.Value,mutation.Operand);break;
case NativeAccumulatorMutationKind.Subtract:RequireOperand(mutation.Operand);next=Subtract(current.Value,mutation.Operand);break;
// Reset ignores the operand.
case NativeAccumulatorMutationKind.Reset:next=0;generation=checked(generation+1);break;
default:throw Invalid("accumulator_mutation_invalid");
}
rows[mutation.Key]=new NativeAccumulatorRow(current.Id,current.OrganizationId,current.Key,current.Scope,current.EntityId,current.EntityType,current.LayoutId,current.CarrierId,next,simulatedUtc,current.HistoryJson);
generations[mutation.Key]=generation;
}
/// <summary>
/// History is built from the original row's JSON and final value, so steps within one batch are not
/// recorded one by one.
/// </summary>
private static void RecordCommittedHistory(
NativeAccumulatorSnapshot original,
ImmutableDictionary<NativeAccumulatorKey,NativeAccumulatorRow>.Builder rows,
ImmutableDictionary<NativeAccumulatorKey,long>.Builder generations,
IEnumerable<NativeAccumulatorKey> touched,
DateTimeOffset simulatedUtc){
foreach(NativeAccumulatorKey key in touched){
if(!original.Rows.TryGetValue(key,out NativeAccumulatorRow originalRow)||!rows.TryGetValue(key,out NativeAccumulatorRow updatedRow))throw Invalid("accumulator_key_unknown");
if(originalRow.OrganizationId is not{} organization||organization!=original.OrganizationId)continue;
// Missing entries leave the generation at 0.
original.TryGetResetGeneration(key,out long previousGeneration);
generations.TryGetValue(key,out long nextGeneration);
string history=NativeAccumulatorHistory.Commit(
    originalRow.HistoryJson,
    originalRow.Value,
    previousGeneration,
    simulatedUtc,
    updatedRow.Value,
    nextGeneration);
rows[key]=WithHistory(updatedRow,history);
}
}
private static NativeAccumulatorRow WithHistory(NativeAccumulatorRow row,string historyJson)=>
    new(row.Id,row.OrganizationId,row.Key,row.Scope,row.EntityId,row.EntityType,row.LayoutId,row.CarrierId,row.Value,row.LastUpdatedSimTime,historyJson);
/// <summary>
/// Operands may have at most four decimal places and must stay within ±99999999999999.9999; 1.23456
/// fails because rounding gives 1.2346.
/// </summary>
private static void RequireOperand(decimal value){if(value!=decimal.Round(value,4,MidpointRounding.AwayFromZero)||value>99999999999999.9999m||value<-99999999999999.9999m)throw Invalid("accumulator_value_invalid");}
/// <summary>
/// A result past the range throws accumulator_overflow, and decimal's own OverflowException is
/// wrapped with the same reason; 99999999999999.9999 + 0.0001 is rejected.
/// </summary>
private static decimal Add(decimal left,decimal right){try{decimal result=left+right;if(result>99999999999999.9999m||result<-99999999999999.9999m)throw Invalid("accumulator_overflow");return result;}catch(OverflowException ex){throw Invalid("accumulator_overflow",ex);}}
private static decimal Subtract(decimal left,decimal right){try{decimal result=left-right;if(result>99999999999999.9999m||result<-99999999999999.9999m)throw Invalid("accumulator_overflow");return result;}catch(OverflowException ex){throw Invalid("accumulator_overflow",ex);}}
/// <summary>
/// Every validation failure surfaces as InvalidDataException with the reason code as its message.
/// </summary>
private static InvalidDataException Invalid(string reason,Exception? inner=null)=>new(reason,inner);}
