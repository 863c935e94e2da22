/*
 * This code stores one organization's data in two SQLite files: a design database and a state
 * database. It holds the schema text and size limits for both. It also reads and writes
 * accumulator state rows in the state database. ReadAccumulatorStates takes the catalog rows that
 * belong here and looks each one up by its scope's unique key. WriteAccumulatorCommit runs inside
 * a caller's transaction: it inserts rows that were never stored and updates the rest with a
 * store_version check. A changed or clashing row becomes an
 * organization_accumulator_revision_conflict error.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Owns one layout organization's authored and mutable SQLite files.
/// </summary>
internal sealed partial class OrganizationFileStore : IAsyncDisposable
{
    /// <summary>
    /// The column order here fixes the ordinals that ReadAccumulatorRow reads, 0 through 13. The
    /// trailing blank line ends the text with a newline, so TryReadAccumulator can append its WHERE
    /// clause directly.
    /// </summary>
    const string AccumulatorSelect = """
SELECT id,organization_id,key,scope,entity_id,entity_type,layout_id,carrier_id,value,last_updated_sim_time,
  history_json,reset_generation,store_version,seed_source_sha256
FROM accumulator_states

""";
    internal const string DesignFileName = "organization.design.db";
    internal const string StateFileName = "organization.state.db";
    /// <summary>
    /// 134,217,728 bytes is 128 MiB.
    /// </summary>
    internal const int MaximumAdmittedWrites = 32;
    internal const long MaximumAdmittedBytes = 134_217_728;

    readonly RuntimeBoundaryTrace diagnostic;
    readonly long diagnosticOwner;
    readonly object lifetime = new();
    /// <summary>
    /// The initial and maximum count of 1 lets only one holder at a time pass this semaphore.
    /// </summary>
    readonly SemaphoreSlim writes = new(1, 1);
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on whichever thread
    /// completes this source.
    /// </summary>
    readonly TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly FileStream ownership;
    readonly SqliteConnection design;
    readonly SqliteConnection state;
    readonly string directory;
    ImmutableDictionary<Guid, long> definitions;
    int active;
    int admittedWrites;
    long admittedBytes;
    bool closing;
    Task? disposal;

    internal const int MaximumLayouts = 4_096;
    internal const int MaximumArtifactBytes = 16_777_216;
    internal const int MaximumArtifactsPerLayout = 64;
    internal const int MaximumStoredArtifactsPerLayout = 1_088;
    /// <summary>
    /// 14 is the length of 'layout/sounds/', so artifacts under that prefix are excluded from the
    /// count. A name shorter than 14 characters still counts, because its substring can never equal
    /// the prefix.
    /// </summary>
    internal const string RuntimeArtifactCountSql =
        "SELECT COUNT(*) FROM artifacts WHERE layout_id=$layout AND substr(name,1,14) <> 'layout/sounds/'";
    internal const long MaximumCatalogBytes = 134_217_728;
    /// <summary>
    /// This is an estimate of catalog size, not an exact file size. Each layout adds its definition
    /// bytes, its UTF-8 name bytes and 256; each artifact adds its content bytes, its name bytes
    /// and 128. For example, one layout with a 1,000-byte definition and a 10-byte name gives
    /// 1,266. COALESCE makes an empty table add 0 instead of NULL, which would null the whole sum.
    /// </summary>
    const string CatalogSizeSql = """
SELECT (SELECT COALESCE(SUM(length(definition)+length(CAST(name AS BLOB))+256),0) FROM layouts)
  + (SELECT COALESCE(SUM(length(content)+length(CAST(name AS BLOB))+128),0) FROM artifacts)
""";
    /// <summary>
    /// The partial unique index allows at most one Active session per layout. Completed, Aborted
    /// and Expired rows for the same layout are not limited by it.
    /// </summary>
    const string HardwareLearnSchema = """
CREATE TABLE hardware_learn_sessions(
  learn_session_id TEXT PRIMARY KEY CHECK(length(learn_session_id)=36),
  layout_id TEXT NOT NULL CHECK(length(layout_id)=36),
  state TEXT NOT NULL CHECK(state IN ('Active','Completed','Aborted','Expired')),
  payload TEXT NOT NULL CHECK(length(CAST(payload AS BLOB)) BETWEEN 1 AND 4194304)
) STRICT;
CREATE UNIQUE INDEX hardware_learn_open_review ON hardware_learn_sessions(layout_id) WHERE state='Active';
""";
    const int MaximumRetainedLearnSessions = 64;
    internal const int MaximumImportedSources = 4_096;
    /// <summary>
    /// The 4L literal makes this 64-bit arithmetic; 4 GiB does not fit in an int.
    /// </summary>
    internal const long MaximumImportedSourceBytes = 4L * 1024 * 1024 * 1024;
    internal const int MaximumImportRevisions = 4_096;
    internal const long MaximumImportMetadataBytes = 128L * 1024 * 1024;
    const int SourceBufferBytes = 64 * 1024;
    /// <summary>
    /// 104 MiB equals the 109,051,904-byte limit on saved_state in imported_layout_revisions.
    /// </summary>
    const int MaximumImportedSnapshotBytes = 104 * 1024 * 1024;
    /// <summary>
    /// 1 MiB equals the 1,048,576-byte limit on provenance in imported_layout_revisions.
    /// </summary>
    const int MaximumImportProvenanceBytes = 1024 * 1024;
    /// <summary>
    /// Revisions reference both a layout and a source by its 64-character SHA-256 text. The unique
    /// transport_sha256 lets several revisions share one stored source.
    /// </summary>
    const string ImportedSourceSchema = """
CREATE TABLE imported_sources(transport_sha256 TEXT NOT NULL UNIQUE CHECK(length(transport_sha256)=64),
  content BLOB NOT NULL CHECK(length(content) BETWEEN 264 AND 553648128)) STRICT;
CREATE TABLE imported_layout_revisions(layout_id TEXT NOT NULL REFERENCES layouts(layout_id),
  definition_revision INTEGER NOT NULL CHECK(definition_revision>0),
  transport_sha256 TEXT NOT NULL REFERENCES imported_sources(transport_sha256),
  saved_state TEXT NOT NULL CHECK(length(CAST(saved_state AS BLOB))<=109051904),
  provenance TEXT NOT NULL CHECK(length(CAST(provenance AS BLOB))<=1048576),
  PRIMARY KEY(layout_id,definition_revision)) STRICT;
""";
    const int MaximumMeasurementReasonLength = 128;
    const int DesignSchemaVersion = 4;
    const int StateSchemaVersion = 7;
    /// <summary>
    /// The catalog table holds a single row, forced by singleton=1, starting at revision 0. The
    /// 16,777,216-byte limits on definition and content equal MaximumArtifactBytes. The imported
    /// source tables are placed after layouts because they reference it.
    /// </summary>
    const string DesignSchema = """
CREATE TABLE catalog(singleton INTEGER PRIMARY KEY CHECK(singleton=1), revision INTEGER NOT NULL CHECK(revision>=0)) STRICT;
INSERT INTO catalog VALUES(1,0);
CREATE TABLE layouts(layout_id TEXT PRIMARY KEY, name TEXT NOT NULL, definition_revision INTEGER NOT NULL CHECK(definition_revision>0),
  definition BLOB NOT NULL CHECK(length(definition) BETWEEN 1 AND 16777216)) STRICT;
CREATE TABLE artifacts(layout_id TEXT NOT NULL REFERENCES layouts(layout_id), name TEXT NOT NULL,
  content BLOB NOT NULL CHECK(length(content)<=16777216), PRIMARY KEY(layout_id,name)) STRICT;
""" +
        ImportedSourceSchema + """
CREATE TABLE locomotive_speed_profiles(
  locomotive_id TEXT PRIMARY KEY CHECK(length(locomotive_id)=36),
  revision INTEGER NOT NULL CHECK(revision>0),
  payload TEXT NOT NULL CHECK(length(CAST(payload AS BLOB)) BETWEEN 1 AND 524288)
) STRICT;
""" + HardwareLearnSchema;
    /// <summary>
    /// Checkpoints allow one row per layout and definition revision, and the unique index also
    /// keeps each layout's checkpoint revisions distinct. The 25,165,824-byte payload limit is 24
    /// MiB, the same as MaximumCheckpointBytes. Each cloud_saves row holds exactly one of payload
    /// and acknowledged_remote_revision. The partial index covers only unacknowledged rows.
    /// </summary>
    const string StateSchema = """
CREATE TABLE checkpoints(layout_id TEXT NOT NULL, definition_revision INTEGER NOT NULL CHECK(definition_revision>0),
  revision INTEGER NOT NULL CHECK(revision>0), captured_ticks INTEGER NOT NULL CHECK(captured_ticks>0),
  payload TEXT NOT NULL CHECK(length(CAST(payload AS BLOB))<=25165824), PRIMARY KEY(layout_id,definition_revision)) STRICT;
CREATE UNIQUE INDEX checkpoint_revisions ON checkpoints(layout_id,revision);
CREATE TABLE final_sessions(session_id TEXT PRIMARY KEY, gameplay_session_id TEXT NOT NULL UNIQUE,
  creation_request_id TEXT NOT NULL UNIQUE, layout_id TEXT NOT NULL, state_revision INTEGER NOT NULL,
  payload TEXT NOT NULL CHECK(length(CAST(payload AS BLOB))<=25165824)) STRICT;
CREATE TABLE cloud_saves(id TEXT PRIMARY KEY, layout_id TEXT NOT NULL, state_revision INTEGER NOT NULL CHECK(state_revision>0),
  expected_remote_revision TEXT, payload TEXT, acknowledged_remote_revision TEXT,
  CHECK((payload IS NOT NULL AND acknowledged_remote_revision IS NULL) OR (payload IS NULL AND acknowledged_remote_revision IS NOT NULL)),
  CHECK(payload IS NULL OR length(CAST(payload AS BLOB))<=25165824)) STRICT;
CREATE INDEX pending_cloud_saves ON cloud_saves(layout_id,state_revision) WHERE acknowledged_remote_revision IS NULL;
""" +
        AccumulatorStateSchema + MeasurementUploadSchema + StopPlanMigrationSchema + SwitchThrowCountSchema;
    /// <summary>
    /// IF NOT EXISTS makes re-running this text leave an existing table and index in place. The
    /// final CHECK ties kind to its data: a 'length' row has length_mm and no markers, and a
    /// 'stop-markers' row the reverse.
    /// </summary>
    const string MeasurementUploadSchema = """
CREATE TABLE IF NOT EXISTS measurement_uploads(id TEXT PRIMARY KEY, layout_id TEXT NOT NULL, block_id TEXT NOT NULL,
  block_cell_id TEXT NOT NULL, kind TEXT NOT NULL CHECK(kind IN ('length','stop-markers')),
  length_mm REAL CHECK(length_mm IS NULL OR (length_mm>0 AND length_mm<=1000000)),
  markers TEXT CHECK(markers IS NULL OR length(CAST(markers AS BLOB))<=65536),
  measured_ticks INTEGER NOT NULL CHECK(measured_ticks>0), operator_id TEXT NOT NULL, device TEXT,
  last_reason TEXT,
  CHECK((kind='length' AND length_mm IS NOT NULL AND markers IS NULL)
    OR (kind='stop-markers' AND length_mm IS NULL AND markers IS NOT NULL))) STRICT;
CREATE UNIQUE INDEX IF NOT EXISTS measurement_upload_block ON measurement_uploads(layout_id,block_id,kind);
""";
    /// <summary>
    /// SQLite's ALTER TABLE cannot change a column's declared type, so this rebuilds the table. It
    /// copies every row into a new table in rowid order, drops the old table and renames the new
    /// one. The unique index is dropped with the old table, so it must be created again after the
    /// rename.
    /// </summary>
    const string MeasurementUploadRealLengthMigration = """
CREATE TABLE measurement_uploads_real(id TEXT PRIMARY KEY, layout_id TEXT NOT NULL, block_id TEXT NOT NULL,
  block_cell_id TEXT NOT NULL, kind TEXT NOT NULL CHECK(kind IN ('length','stop-markers')),
  length_mm REAL CHECK(length_mm IS NULL OR (length_mm>0 AND length_mm<=1000000)),
  markers TEXT CHECK(markers IS NULL OR length(CAST(markers AS BLOB))<=65536),
  measured_ticks INTEGER NOT NULL CHECK(measured_ticks>0), operator_id TEXT NOT NULL, device TEXT,
  last_reason TEXT,
  CHECK((kind='length' AND length_mm IS NOT NULL AND markers IS NULL)
    OR (kind='stop-markers' AND length_mm IS NULL AND markers IS NOT NULL))) STRICT;
INSERT INTO measurement_uploads_real SELECT id,layout_id,block_id,block_cell_id,kind,length_mm,markers,measured_ticks,
  operator_id,device,last_reason FROM measurement_uploads ORDER BY rowid;
DROP TABLE measurement_uploads;
ALTER TABLE measurement_uploads_real RENAME TO measurement_uploads;
CREATE UNIQUE INDEX IF NOT EXISTS measurement_upload_block ON measurement_uploads(layout_id,block_id,kind);
""";
    const string StopPlanMigrationSchema = """
CREATE TABLE IF NOT EXISTS stop_plan_migrations(layout_id TEXT PRIMARY KEY, source_sha256 TEXT NOT NULL,
  migrated_ticks INTEGER NOT NULL CHECK(migrated_ticks>0)) STRICT;
""";
    /// <summary>
    /// The CHECK keeps reported_throws between 0 and throws, so a row can never report more throws
    /// than it has counted.
    /// </summary>
    const string SwitchThrowCountSchema = """
CREATE TABLE IF NOT EXISTS switch_throw_counts(layout_id TEXT NOT NULL, switch_cell_id TEXT NOT NULL, graph_node_id TEXT,
  throws INTEGER NOT NULL CHECK(throws>=0),
  last_thrown_ticks INTEGER CHECK(last_thrown_ticks IS NULL OR last_thrown_ticks>0),
  reported_throws INTEGER NOT NULL CHECK(reported_throws>=0 AND reported_throws<=throws),
  last_reason TEXT CHECK(last_reason IS NULL OR length(CAST(last_reason AS BLOB))<=512),
  PRIMARY KEY(layout_id,switch_cell_id)) STRICT;
""";
    /// <summary>
    /// Each scope must fill its own address columns; Network needs none. The partial unique indexes
    /// allow one row per natural key within each scope. These are the same keys that
    /// TryReadAccumulator and UpdateAccumulator filter on, so a lookup matches at most one row.
    /// </summary>
    const string AccumulatorStateSchema = """
CREATE TABLE accumulator_states(
  id TEXT NOT NULL,
  organization_id TEXT,
  key TEXT NOT NULL,
  scope TEXT NOT NULL CHECK(scope IN ('Entity','Layout','Carrier','Network')),
  entity_id TEXT,
  entity_type TEXT,
  layout_id TEXT,
  carrier_id TEXT,
  value TEXT NOT NULL,
  last_updated_sim_time TEXT NOT NULL,
  history_json TEXT,
  reset_generation INTEGER NOT NULL CHECK(reset_generation>=0),
  store_version INTEGER NOT NULL CHECK(store_version>0),
  seed_source_sha256 TEXT NOT NULL,
  CHECK(
    (scope='Entity' AND entity_id IS NOT NULL AND entity_type IS NOT NULL) OR
    (scope='Layout' AND layout_id IS NOT NULL) OR
    (scope='Carrier' AND carrier_id IS NOT NULL) OR
    (scope='Network')
  )
) STRICT;
CREATE UNIQUE INDEX accumulator_states_id ON accumulator_states(id);
CREATE UNIQUE INDEX accumulator_states_entity ON accumulator_states(entity_type, entity_id, key) WHERE scope='Entity';
CREATE UNIQUE INDEX accumulator_states_layout ON accumulator_states(layout_id, key) WHERE scope='Layout';
CREATE UNIQUE INDEX accumulator_states_carrier ON accumulator_states(carrier_id, key) WHERE scope='Carrier';
CREATE UNIQUE INDEX accumulator_states_network ON accumulator_states(key) WHERE scope='Network';
""";
    const string LocomotiveSpeedProfileSchema = """
CREATE TABLE locomotive_speed_profiles(
  locomotive_id TEXT PRIMARY KEY CHECK(length(locomotive_id)=36),
  revision INTEGER NOT NULL CHECK(revision>0),
  payload TEXT NOT NULL CHECK(length(CAST(payload AS BLOB)) BETWEEN 1 AND 524288)
) STRICT;
""";
    /// <summary>
    /// Each profile adds its payload bytes, its id bytes and 64. For example, a 36-character id
    /// with a 1,000-byte payload adds 1,100. An empty table gives 0.
    /// </summary>
    const string LibrarySizeSql = """
SELECT COALESCE(SUM(length(CAST(payload AS BLOB))+length(CAST(locomotive_id AS BLOB))+64),0)
FROM locomotive_speed_profiles
""";
    internal const int MaximumSwitchThrowRows = 16_384;
    /// <summary>
    /// 24 MiB equals the checkpoint payload CHECK in StateSchema.
    /// </summary>
    internal const int MaximumCheckpointBytes = 24 * 1024 * 1024;
    internal const int MaximumOperationalDataBytes = 8 * 1024 * 1024;
    internal const int MaximumPendingSaves = 64;
    internal const long MaximumPendingBytes = 128 * 1024 * 1024;

    internal NativeAccumulatorPersistedSet ReadAccumulatorStates(
        Guid layoutId,
        NativeAccumulatorCatalog catalog)
    {
        // A null catalog throws before the layout check or any database work.
        ArgumentNullException.ThrowIfNull(catalog);
        RequireLayout(layoutId);
        return Read(StateFileName, (db, transaction) =>
        {
            var rows = System.Collections.Immutable.ImmutableArray.CreateBuilder<NativeAccumulatorPersistedRow>();
            foreach (var admitted in catalog.Rows)
            {
                // A persistent row can belong only to this authored organization.
                // Layout rows additionally remain scoped to the opened layout.
                if (admitted.OrganizationId != OrganizationId ||
                    admitted.Scope == "Layout" && admitted.LayoutId != layoutId)
                {
                    // Because && binds tighter than ||, a row is skipped when its organization
                    // differs, or when it is Layout-scoped and belongs to another layout. Rows of
                    // other scopes pass whatever layoutId is.
                    continue;
                }

                // A null result means no stored row matched, so admitted rows that were never
                // persisted are simply left out. A stored row of another organization throws
                // instead, inside ReadAccumulatorRow.
                var persisted = TryReadAccumulator(db, transaction, admitted);
                if (persisted is not null)
                {
                    rows.Add(persisted);
                }
            }
            return new NativeAccumulatorPersistedSet(rows.ToImmutable());
        });
    }

    void WriteAccumulatorCommit(
        SqliteTransaction transaction,
        Guid layoutId,
        NativeAccumulatorStateCommit commit)
    {
        // IsDefaultOrEmpty also covers a default ImmutableArray, which would throw if it were
        // enumerated.
        if (commit.Upserts.IsDefaultOrEmpty)
        {
            return;
        }

        foreach (var row in commit.Upserts)
        {
            // Rows are checked one by one inside the loop. When a later row fails here, earlier
            // rows of the same commit have already been written into the transaction.
            if (row.OrganizationId != OrganizationId)
            {
                throw new InvalidDataException("accumulator_scope_invalid");
            }
            if (row.Scope == "Layout" && row.Address.LayoutId != layoutId)
            {
                throw new InvalidDataException("accumulator_scope_invalid");
            }

            // The schema requires store_version > 0, so a previous version of 0 can only mean the
            // row was never stored, and it is inserted. Any other value is the version the caller
            // expects to replace.
            if (row.PreviousStoreVersion == 0)
            {
                InsertAccumulator(transaction, row);
            }
            else
            {
                UpdateAccumulator(transaction, row);
            }
        }
    }

    void InsertAccumulator(
        SqliteTransaction transaction,
        NativeAccumulatorPersistedRow row)
    {
        try
        {
            // If a row with the same id or the same scope key already exists, the unique indexes
            // reject the insert. Any SqliteException, including a CHECK failure, is reported as a
            // revision conflict.
            using var command = SessionStatisticsSql.Command(state, transaction,
                """
INSERT INTO accumulator_states(id,organization_id,key,scope,entity_id,entity_type,layout_id,carrier_id,value,
  last_updated_sim_time,history_json,reset_generation,store_version,seed_source_sha256)
VALUES($id,$organization,$key,$scope,$entity,$entityType,$layout,$carrier,$value,$time,$history,$generation,
  $version,$digest)
""",
                AccumulatorParameters(row));
            if (command.ExecuteNonQuery() != 1)
            {
                throw new InvalidDataException("organization_accumulator_revision_conflict");
            }
        }
        catch (SqliteException error)
        {
            throw new InvalidDataException("organization_accumulator_revision_conflict", error);
        }
    }

    void UpdateAccumulator(
        SqliteTransaction transaction,
        NativeAccumulatorPersistedRow row)
    {
        // Each WHERE clause matches the scope's natural key plus id, organization and the expected
        // store_version. Only the value, time, history, generation and version columns change; the
        // address columns stay fixed. For example, with a stored version of 3, a commit expecting
        // 3 updates one row. If another write has already moved the row to 4, nothing matches and
        // the update throws a conflict. An unknown scope throws before any command is built.
        var sql = row.Scope switch
        {
            "Entity" =>
                """
UPDATE accumulator_states SET value=$value,last_updated_sim_time=$time,history_json=$history,
  reset_generation=$generation,store_version=$version
WHERE scope='Entity' AND entity_type=$entityType AND entity_id=$entity AND key=$key
  AND organization_id=$organization AND store_version=$expected AND id=$id
""",
            "Layout" =>
                """
UPDATE accumulator_states SET value=$value,last_updated_sim_time=$time,history_json=$history,
  reset_generation=$generation,store_version=$version
WHERE scope='Layout' AND layout_id=$layout AND key=$key
  AND organization_id=$organization AND store_version=$expected AND id=$id
""",
            "Carrier" =>
                """
UPDATE accumulator_states SET value=$value,last_updated_sim_time=$time,history_json=$history,
  reset_generation=$generation,store_version=$version
WHERE scope='Carrier' AND carrier_id=$carrier AND key=$key
  AND organization_id=$organization AND store_version=$expected AND id=$id
""",
            "Network" =>
                """
UPDATE accumulator_states SET value=$value,last_updated_sim_time=$time,history_json=$history,
  reset_generation=$generation,store_version=$version
WHERE scope='Network' AND key=$key
  AND organization_id=$organization AND store_version=$expected AND id=$id
""",
            _ => throw new InvalidDataException("accumulator_row_invalid")
        };

        // The $expected pair is added to the row's own parameters and binds the version the row
        // must still have.
        using var command = SessionStatisticsSql.Command(state, transaction, sql,
            AccumulatorParameters(row, ("$expected", row.PreviousStoreVersion)));
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidDataException("organization_accumulator_revision_conflict");
        }
    }

    NativeAccumulatorPersistedRow? TryReadAccumulator(
        SqliteConnection db,
        SqliteTransaction transaction,
        NativeAccumulatorRow admitted)
    {
        // The query is chosen by scope so the lookup uses that scope's unique index.
        var sql = admitted.Scope switch
        {
            "Entity" =>
                $"""
{AccumulatorSelect}WHERE scope='Entity' AND entity_type=$entityType AND entity_id=$entity AND key=$key
""",
            "Layout" =>
                $"""
{AccumulatorSelect}WHERE scope='Layout' AND layout_id=$layout AND key=$key
""",
            "Carrier" =>
                $"""
{AccumulatorSelect}WHERE scope='Carrier' AND carrier_id=$carrier AND key=$key
""",
            "Network" =>
                $"""
{AccumulatorSelect}WHERE scope='Network' AND key=$key
""",
            _ => throw new InvalidDataException("accumulator_row_invalid")
        };
        // Missing address values are bound as DBNull. In SQL, a comparison with NULL never
        // matches, so a scope whose required address is null finds no row.
        using var command = SessionStatisticsSql.Command(db, transaction, sql,
            ("$entityType", (object?)admitted.EntityType ?? DBNull.Value),
            ("$entity", admitted.EntityId?.ToString("D") ?? (object)DBNull.Value),
            ("$layout", admitted.LayoutId?.ToString("D") ?? (object)DBNull.Value),
            ("$carrier", admitted.CarrierId?.ToString("D") ?? (object)DBNull.Value),
            ("$key", admitted.Key));
        using var reader = command.ExecuteReader();
        // Only the first row is read. The unique scope indexes allow no more than one.
        return reader.Read() ? ReadAccumulatorRow(reader) : null;
    }

    NativeAccumulatorPersistedRow ReadAccumulatorRow(SqliteDataReader reader)
    {
        // Ordinal 1 is organization_id. A stored row of another organization throws rather than
        // being skipped.
        var organization = OptionalGuid(reader, 1);
        if (organization != OrganizationId)
        {
            throw new InvalidDataException("accumulator_scope_invalid");
        }
        // The ordinals follow AccumulatorSelect's column order. value and last_updated_sim_time
        // are stored as TEXT and parsed here. Nullable columns 5 and 10 become null when they are
        // DBNull.
        return new NativeAccumulatorPersistedRow(
            RequiredGuid(reader, 0),
            organization,
            reader.GetString(2),
            reader.GetString(3),
            OptionalGuid(reader, 4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            OptionalGuid(reader, 6),
            OptionalGuid(reader, 7),
            NativeAccumulatorDecimal.Parse(reader.GetString(8)),
            NativeAccumulatorDecimal.ParseTimestamp(reader.GetString(9)),
            reader.IsDBNull(10) ? null : reader.GetString(10),
            reader.GetInt64(11),
            reader.GetInt64(12),
            reader.GetString(13),
            0);
    }
}
