/*
 * Reads and replaces the one canonical saved-state row of a single layout in a SQLite working
 * store. Reads first check that the schema is prepared, then return the canonical record, its
 * automation lineage and the current generation. A write normalizes and validates the record and
 * encodes any lineage. It then takes an exclusive lock and compares the caller's expected
 * generation. In one commit it deletes this layout's prior canonical rows and their lineage rows,
 * then inserts the new row and optional lineage. Failures come back as result objects carrying a
 * reason code, and the optional callback reports progress at fixed stages.
 */
using System.Buffers;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

internal sealed class SavedLayoutStateStore
{
    /// <summary>
    /// Size limits are UTF-8 byte counts: up to 16 MiB of state JSON, and up to 64 KiB each for the
    /// name and the fast clock text.
    /// </summary>
    internal const int MaximumStateBytes = 16 * 1024 * 1024;
    internal const int MaximumMetadataBytes = 64 * 1024;
    /// <summary>
    /// At most 65,536 canonical rows may be scanned in one write; one more makes the write fail.
    /// </summary>
    internal const int MaximumCanonicalRows = 64 * 1024;
    private readonly WorkingStoreDatabase database;
    private readonly Guid layout;
    /// <summary>
    /// Receives stage markers during a write, e.g. after prior rows are deleted and before and
    /// after commit; null means nothing is reported.
    /// </summary>
    private readonly Action<SavedStatePersistenceCheckpoint>? checkpoint;
    internal SavedLayoutStateStore(WorkingStoreDatabase database,Guid layout,
        Action<SavedStatePersistenceCheckpoint>? checkpoint=null)
    { ArgumentNullException.ThrowIfNull(database); if(layout==Guid.Empty)throw new ArgumentException("state_identity_invalid");this.database=database;this.layout=layout;this.checkpoint=checkpoint; }
    /// <summary>
    /// SQLite errors map to saved_state_read_failed, while data errors pass their own message as
    /// the reason. Storage failures around the read map to state_database_unavailable.
    /// </summary>
    internal SavedLayoutStateRead ReadCanonical()
    { try { return database.Read(db=>{try { SavedLayoutStateSchema.RequirePrepared(db,null); return Read(db,database.Generation); }
        catch(SqliteException) { return SavedLayoutStateRead.Refused("saved_state_read_failed"); }
        catch(InvalidDataException error){return SavedLayoutStateRead.Refused(error.Message);} }); }
      catch(Exception error) when(StorageFailure(error)){return SavedLayoutStateRead.Refused("state_database_unavailable");} }
    private SavedLayoutStateRead Read(SqliteConnection db,long generation)
    { PackageSavedStateSnapshot snapshot=PackageSavedStateReader.ReadPrepared(db,layout); return SavedLayoutStateRead.Read(
        snapshot.CanonicalRecord,generation,snapshot.AutomationLineage); }
    /// <summary>
    /// expectedGeneration should be the generation from an earlier read, so a write based on stale
    /// data is refused.
    /// </summary>
    internal SavedLayoutStateWriteResult ReplaceCanonical(SavedLayoutStateRecord record,long expectedGeneration)
        => ReplaceCanonicalCore(record,null,expectedGeneration);
    internal SavedLayoutStateWriteResult ReplaceCanonical(SavedLayoutStateRecord record,
        AutomationCheckpointLineage? lineage,long expectedGeneration)
        => ReplaceCanonicalCore(record,lineage,expectedGeneration);
    private SavedLayoutStateWriteResult ReplaceCanonicalCore(SavedLayoutStateRecord record,
        AutomationCheckpointLineage? lineage,long expectedGeneration)
    {
        // The record is normalized before validation, so the checks and the insert both see the
        // normalized form.
        ArgumentNullException.ThrowIfNull(record); record=SavedLayoutStateRecordIdentity.Normalize(record);
        string? invalid=Validate(record);if(invalid is not null)return new(false,null,invalid);string? lineageJson=null;
        if(lineage is not null)try{lineageJson=AutomationCheckpointLineageSchema.Encode(lineage,record);}
            catch(InvalidDataException error){return new(false,null,error.Message);}
        // The generation is compared inside the exclusive section, so it cannot change between
        // this check and the commit; a negative expectation is always refused.
        try { return database.ExecuteExclusive(()=>{if(expectedGeneration<0||database.Generation!=expectedGeneration)return new SavedLayoutStateWriteResult(false,null,"saved_state_generation_changed");
                // phase names the last stage reached, so a storage failure reports where the write
                // stopped. Setting it to commit_failed as the delegate's last step attributes any
                // later error to the commit itself.
                string phase="state_transaction_begin_failed";
                try { long generation=database.Commit((db,tx)=>{phase="state_write_failed";SavedLayoutStateSchema.RequirePrepared(db,tx);
                List<(long Rowid,string? Checkpoint)> derived=new();
                // Fetching limit+1 rows lets the scan detect overflow. Values over 128 bytes come
                // back as NULL alongside their byte lengths, so oversized text is never read into
                // strings.
                using(SqliteCommand find=SavedLayoutStateSchema.Command(db,tx,
                    "SELECT rowid, CASE WHEN length(CAST(layout_id AS BLOB))<=128 THEN layout_id ELSE NULL END,\n"+
                    "       length(CAST(layout_id AS BLOB)),\n"+
                    "       CASE WHEN length(CAST(id AS BLOB))<=128 THEN id ELSE NULL END,\n"+
                    "       length(CAST(id AS BLOB))\n"+
                    "FROM saved_layout_state WHERE is_canonical=1 LIMIT $limit",("$limit",MaximumCanonicalRows+1)))
                using(SqliteDataReader rows=find.ExecuteReader()){int seen=0;while(rows.Read()){
                    if(++seen>MaximumCanonicalRows)throw new InvalidDataException("saved_state_scan_limit");
                    // Only the layout_id length is checked here: an oversized layout_id on any
                    // canonical row fails the write, while a NULL length passes.
                    if(!Within(rows,2,128))throw new InvalidDataException("saved_state_size_invalid");
                    // Layouts are compared as parsed GUIDs, so differently formatted text for the
                    // same layout still matches. An id that is not a GUID keeps the row for
                    // deletion but deletes no lineage.
                    if(rows.GetValue(1) is string rowLayout&&Guid.TryParse(rowLayout,out Guid parsedLayout)&&parsedLayout==layout)
                    { string? parsedId=rows.GetValue(3) is string value&&Guid.TryParse(value,out Guid checkpointId)
                        ?checkpointId.ToString("D"):null;
                        derived.Add((rows.GetInt64(0),parsedId)); } } }
                // Each delete must remove exactly one row; any other count fails the write with
                // saved_state_replacement_changed.
                foreach((long rowid,_) in derived)using(SqliteCommand delete=SavedLayoutStateSchema.Command(db,tx,
                    "DELETE FROM saved_layout_state WHERE rowid=$id AND is_canonical=1",("$id",rowid)))
                    if(delete.ExecuteNonQuery()!=1)throw new InvalidDataException("saved_state_replacement_changed");
                checkpoint?.Invoke(SavedStatePersistenceCheckpoint.PriorCanonicalRowsDeleted);
                // Lineage rows are removed once per distinct checkpoint id, and removing none is
                // accepted.
                foreach(string stale in derived.Select(static value=>value.Checkpoint).Where(static value=>value is not null)
                    .Distinct(StringComparer.Ordinal))
                    using(SqliteCommand delete=SavedLayoutStateSchema.Command(db,tx,
                        "DELETE FROM rc_automation_checkpoint_lineage WHERE checkpoint_id=$id",("$id",stale)))delete.ExecuteNonQuery();
                using SqliteCommand insert=SavedLayoutStateSchema.Command(db,tx,
                    "INSERT INTO saved_layout_state(id,layout_id,name,state_json,fast_clock_time,is_canonical,"+
                    "snapshot_schema_version,captured_at_utc)\nVALUES($id,$layout,$name,$json,$clock,1,$schema,$captured)",
                    ("$id",record.Id.ToString("D")),("$layout",layout.ToString("D")),("$name",record.Name),
                    ("$json",record.StateJson),("$clock",record.FastClockTime),("$schema",record.SchemaVersion),
                    ("$captured",record.CapturedAtUtc!.Value.UtcDateTime.ToString(
                        "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",CultureInfo.InvariantCulture)));
                if(insert.ExecuteNonQuery()!=1)throw new InvalidDataException("saved_state_insert_failed");
                // The lineage row stores the lineage's own layout id and the JSON encoded earlier
                // against this record.
                if(lineage is not null)
                { using SqliteCommand bind=SavedLayoutStateSchema.Command(db,tx,
                    "INSERT INTO rc_automation_checkpoint_lineage(\n    checkpoint_id,layout_id,checkpoint_schema,record_sha256,metadata_version,metadata_json)\n"+
                    "VALUES($checkpoint,$layout,$schema,$digest,$version,$json)",("$checkpoint",lineage.Checkpoint.Id.ToString("D")),("$layout",lineage.LayoutId.ToString("D")),
                    ("$schema",lineage.Checkpoint.SchemaVersion),("$digest",lineage.Checkpoint.RecordSha256),
                    ("$version",lineage.MetadataVersion),("$json",lineageJson));
                    if(bind.ExecuteNonQuery()!=1)throw new InvalidDataException("automation_lineage_insert_failed");
                    checkpoint?.Invoke(SavedStatePersistenceCheckpoint.LineageInserted); }
                checkpoint?.Invoke(SavedStatePersistenceCheckpoint.BeforeCommit);
                phase="state_transaction_commit_failed";});
                checkpoint?.Invoke(SavedStatePersistenceCheckpoint.AfterCommit);
                // The returned generation is the value a caller should pass as expectedGeneration
                // on its next write.
                return new SavedLayoutStateWriteResult(true,generation,null); }
        catch(InvalidDataException error){return new SavedLayoutStateWriteResult(false,null,error.Message);}
        catch(Exception error) when(StorageFailure(error)){return new SavedLayoutStateWriteResult(false,null,phase);} });}
      catch(Exception error) when(StorageFailure(error)){return new SavedLayoutStateWriteResult(
        false,null,"state_database_unavailable");} }

    /// <summary>
    /// Returns the first failing reason code, or null when the record may be written; the identity,
    /// canonical flag and schema are checked before the costlier JSON parse.
    /// </summary>
    private string? Validate(SavedLayoutStateRecord record)
    {
        if (record.Id==Guid.Empty || record.LayoutId==Guid.Empty) return "state_identity_invalid";
        if(record.LayoutId!=layout)return"layout_identity_mismatch";
        if(!record.IsCanonical)return"state_not_canonical";
        if(record.SchemaVersion!=2)return"state_schema_version_unsupported";
        // The capture time must be present with positive UTC ticks, and the fast clock text must
        // be non-empty.
        if(record.CapturedAtUtc is not {UtcTicks:>0}||string.IsNullOrEmpty(record.FastClockTime))return"state_timestamp_invalid";
        if(record.Name is null||record.StateJson is null
            ||Encoding.UTF8.GetByteCount(record.StateJson)>MaximumStateBytes
            ||Encoding.UTF8.GetByteCount(record.Name)>MaximumMetadataBytes
            ||Encoding.UTF8.GetByteCount(record.FastClockTime)>MaximumMetadataBytes)return"saved_state_size_invalid";
        // The payload must be a JSON object nested no deeper than 64 levels, with no repeated
        // top-level property names under ordinal comparison.
        try { using JsonDocument document=JsonDocument.Parse(record.StateJson,new JsonDocumentOptions{MaxDepth=64});
            JsonElement root=document.RootElement; if(root.ValueKind!=JsonValueKind.Object)return"state_json_invalid";
            HashSet<string> names=new(StringComparer.Ordinal);
            foreach(JsonProperty property in root.EnumerateObject())if(!names.Add(property.Name))return"state_json_invalid";
            if(!root.TryGetProperty("layoutId",out JsonElement payloadLayout)||payloadLayout.ValueKind!=JsonValueKind.String
                ||!Guid.TryParse(payloadLayout.GetString(),out Guid parsedLayout)||parsedLayout!=layout)return"state_payload_layout_mismatch";
            // schemaVersion is compared as a double, so both 2 and 2.0 in the payload match schema
            // version 2.
            if(!root.TryGetProperty("schemaVersion",out JsonElement payloadSchema)||payloadSchema.ValueKind!=JsonValueKind.Number
                ||!payloadSchema.TryGetDouble(out double schema)||schema!=record.SchemaVersion)return"state_payload_schema_mismatch";
            return null; }
        catch(JsonException){return"state_json_invalid";}
    }
    /// <summary>
    /// A NULL length counts as within the limit.
    /// </summary>
    private static bool Within(SqliteDataReader rows,int column,long limit)
        => rows.IsDBNull(column)||rows.GetInt64(column)<=limit;
    /// <summary>
    /// Only these exception types are turned into refusal results; any other exception propagates
    /// to the caller.
    /// </summary>
    private static bool StorageFailure(Exception error) =>
        error is SqliteException or IOException or InvalidOperationException or UnauthorizedAccessException;
}

/// <summary>
/// On success Written is true and Generation holds the new generation; on refusal Generation is
/// null and Reason holds the code.
/// </summary>
internal sealed record SavedLayoutStateWriteResult(bool Written,long? Generation,string? Reason);
