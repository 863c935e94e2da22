/*
 * Reads the canonical saved layout state for one layout from a package SQLite database and, when
 * the lineage table is present, its automation checkpoint lineage. Read opens the file through
 * PackageSnapshotDatabase, asks the schema helpers which optional columns and tables exist, and
 * turns SQLite errors into InvalidDataException. ReadPrepared skips those checks and assumes every
 * optional part exists. ReadCore scans canonical rows newest first, takes the first whose
 * layout_id parses to the requested Guid, and checks byte lengths and types before building the
 * record. ReadLineage then allows at most one lineage row, tied to that record's id, and rejects
 * lineage that has no canonical state.
 */
namespace RenvaTor.Runtime.Core;

internal static class PackageSavedStateReader
{
    internal static PackageSavedStateSnapshot Read(string immutableDatabasePath, Guid expectedLayoutId)
    {
        // An empty layout Guid is refused before the file is touched.
        if (expectedLayoutId==Guid.Empty) throw new InvalidDataException("state_identity_invalid");
        // The two flags from RequireReadable become ReadCore's schemaVersionPresent and
        // capturedAtPresent, so older files without those columns can still be read.
        try{using var db=PackageSnapshotDatabase.Open(immutableDatabasePath);var columns=SavedLayoutStateSchema.RequireReadable(db,null);var lineagePresent=AutomationCheckpointLineageSchema.ExistsOrValidate(db,null);return ReadCore(db,expectedLayoutId,columns.Item1,columns.Item2,lineagePresent);}
        catch(Microsoft.Data.Sqlite.SqliteException error){throw new InvalidDataException("saved_state_read_failed",error);}
    }
    /// <summary>
    /// No schema probing happens here, so a connection missing either column fails in the SELECT
    /// with a SqliteException, which this method does not convert.
    /// </summary>
    internal static PackageSavedStateSnapshot ReadPrepared(Microsoft.Data.Sqlite.SqliteConnection database,Guid layout)=>ReadCore(database,layout,true,true,true);
    private static PackageSavedStateSnapshot ReadCore(Microsoft.Data.Sqlite.SqliteConnection db,Guid layout,bool schemaVersionPresent,bool capturedAtPresent,bool lineagePresent)
    {
        Guid stateId=default;string name="",jsonText="";long version=0;SavedLayoutStateRecord? canonical=null;
        // A missing column is replaced by a literal so that column positions stay fixed: the
        // version reads as 0 and the capture time as empty text, and the checks below accept that
        // only as a pair.
        string schemaSql=schemaVersionPresent?"snapshot_schema_version":"0";
        string capturedSql=capturedAtPresent?"captured_at_utc":"''";
        // Rows with an empty capture time sort last, the rest by capture text descending and then
        // rowid descending. The limit of 65537 is one past the scan cap, so going over the cap is
        // detected instead of silently cut off. Columns 7 to 12 hold byte lengths, obtained by
        // casting each value to BLOB.
        using(var command=SavedLayoutStateSchema.Command(db,null,$@"SELECT id, layout_id, COALESCE(name,''), state_json, fast_clock_time,
       {schemaSql}, {capturedSql},
       length(CAST(id AS BLOB)), length(CAST(layout_id AS BLOB)), length(CAST(name AS BLOB)),
       length(CAST(state_json AS BLOB)), length(CAST(fast_clock_time AS BLOB)), length(CAST({capturedSql} AS BLOB))
FROM saved_layout_state WHERE is_canonical=1
ORDER BY CASE WHEN {capturedSql}='' THEN 1 ELSE 0 END, {capturedSql} DESC, rowid DESC LIMIT $limit",("$limit",65537)))
        using(var rows=command.ExecuteReader())
        for(int scanned=0;rows.Read();)
        {
            // Without this cap a file with very many canonical rows could be scanned without
            // bound.
            if(++scanned>65536)throw new InvalidDataException("saved_state_scan_limit");
            // The layout_id length is checked on every row, including rows for other layouts,
            // before any parsing happens.
            if(!Within(rows,8,128))throw new InvalidDataException("saved_state_size_invalid");
            string? rowLayout=rows.GetValue(1)as string;
            // A non-text or unparseable layout_id marks a row that is skipped, not an error.
            if(rowLayout is null||!Guid.TryParse(rowLayout,out var rowLayoutGuid))continue;
            if(rowLayoutGuid!=layout)continue;
            // These limits apply only to the matching row: id and capture time 128 bytes, name and
            // clock 65536, state JSON 16 MiB.
            if(!Within(rows,7,128)||!Within(rows,9,65536)||!Within(rows,10,16777216)||!Within(rows,11,65536)||!Within(rows,12,128))throw new InvalidDataException("saved_state_size_invalid");
            string? id=rows.GetValue(0)as string;
            // A NULL name has already become empty through COALESCE, but the state JSON must be
            // non-empty text.
            if(id is null||!Guid.TryParse(id,out stateId)||rows.GetValue(2)is not string rowName||rows.GetValue(3)is not string rowJson||rowJson.Length==0)throw new InvalidDataException("saved_state_metadata_invalid");
            name=rowName;jsonText=rowJson;
            object schema=rows.GetValue(5);
            // The version must be stored as INTEGER, which the reader returns as long. A REAL or
            // text value fails.
            if(schema is not long rowVersion)throw new InvalidDataException("saved_state_metadata_invalid");version=rowVersion;
            // The clock and capture time may be NULL, which reads as empty, but any other non-text
            // value fails.
            if(version is<0 or>int.MaxValue||!Text(rows,4,out var clockText)||!Text(rows,6,out var capturedText))throw new InvalidDataException("saved_state_metadata_invalid");
            DateTimeOffset? captured=null;
            // An empty capture time is allowed only for version 0. For example, version 2 with an
            // empty capture time throws.
            if(capturedText.Length==0){if(version!=0)throw new InvalidDataException("saved_state_metadata_invalid");}
            else if(UeIsoTimestamp.TryParse(capturedText,out var timestamp))captured=timestamp;else throw new InvalidDataException("saved_state_metadata_invalid");
            // The loop stops at the first match, so older canonical rows for the same layout are
            // never examined.
            canonical=new(stateId,layout,name,jsonText,clockText,true,(int)version,captured);break;
        }
        if(canonical is not null)return new(canonical,lineagePresent?ReadLineage(db,layout,canonical):null);
        // When there is no canonical state, any lineage row for the layout is treated as orphaned.
        if(lineagePresent&&ReadLineage(db,layout,null)is not null)throw new InvalidDataException("automation_lineage_orphaned");
        return new(null,null);
    }
    private static AutomationCheckpointLineage? ReadLineage(Microsoft.Data.Sqlite.SqliteConnection db,Guid layout,SavedLayoutStateRecord? record)
    {
        // With no record the checkpoint parameter is NULL, and the query matches by layout alone.
        var checkpoint=record?.Id.ToString("D");var layoutText=layout.ToString("D");
        // LIMIT 2 returns just enough rows to detect a second match.
        using var command=SavedLayoutStateSchema.Command(db,null,"""
SELECT checkpoint_id,layout_id,checkpoint_schema,record_sha256,metadata_version,metadata_json,
       typeof(checkpoint_id),typeof(layout_id),typeof(checkpoint_schema),typeof(record_sha256),
       typeof(metadata_version),typeof(metadata_json),length(CAST(checkpoint_id AS BLOB)),
       length(CAST(layout_id AS BLOB)),length(CAST(record_sha256 AS BLOB)),length(CAST(metadata_json AS BLOB))
FROM rc_automation_checkpoint_lineage
WHERE ($checkpoint IS NOT NULL AND checkpoint_id=$checkpoint) OR layout_id=$layout
LIMIT 2
""",("$checkpoint",checkpoint??(object)DBNull.Value),("$layout",layoutText));
        using var rows=command.ExecuteReader();
        if(!rows.Read())return null;
        if(record is null)throw new InvalidDataException("automation_lineage_orphaned");
        // typeof requires the exact storage class for each column, and the lengths bound the id,
        // layout, digest and metadata.
        if(!Within(rows,12,128)||!Within(rows,13,128)||!Within(rows,14,64)||!Within(rows,15,1048576)||rows.GetString(6)!="text"||rows.GetString(7)!="text"||rows.GetString(8)!="integer"||rows.GetString(9)!="text"||rows.GetString(10)!="integer"||rows.GetString(11)!="text"||rows.GetValue(0)is not string rowCheckpoint||rows.GetValue(1)is not string rowLayout||rows.GetValue(2) is not long schema||rows.GetValue(3) is not string digest||rows.GetValue(4)is not long metadataVersion||rows.GetValue(5) is not string metadata)throw new InvalidDataException("automation_lineage_metadata_invalid");
        // A second row, such as one matching the checkpoint and another sharing only the layout,
        // is rejected.
        if(rows.Read())throw new InvalidDataException("automation_lineage_orphaned");
        // A row that matched only by layout but carries a different checkpoint id does not belong
        // to this record.
        if(!StringComparer.Ordinal.Equals(rowCheckpoint,checkpoint))throw new InvalidDataException("automation_lineage_orphaned");
        return AutomationCheckpointLineageSchema.Decode(rowCheckpoint,rowLayout,schema,digest,metadataVersion,metadata,record);
    }
    /// <summary>
    /// NULL passes. Otherwise the column holds a byte length from length(CAST(... AS BLOB)).
    /// </summary>
    private static bool Within(Microsoft.Data.Sqlite.SqliteDataReader rows,int column,long limit)=>rows.IsDBNull(column)||rows.GetInt64(column)<=limit;
    private static bool Text(Microsoft.Data.Sqlite.SqliteDataReader rows,int column,out string value)
    {value="";if(rows.IsDBNull(column))return true;if(rows.GetValue(column)is not string text)return false;value=text;return true;}
}
/// <summary>
/// ToString reports only whether each part is present and never prints the payload.
/// </summary>
internal sealed record PackageSavedStateSnapshot(SavedLayoutStateRecord? CanonicalRecord,AutomationCheckpointLineage? AutomationLineage)
{
    public override string ToString()=>"PackageSavedStateSnapshot { HasCheckpoint = "+(CanonicalRecord is not null)+", HasLineage = "+(AutomationLineage is not null)+", Payload = [redacted] }";
}
