/*
 * Keeps a private SQLite file of per-driver configuration and usage events, linked into one hash
 * chain per driver across all organizations. Open must run first: it creates or checks the file,
 * schema, install identity and integrity. Every later operation then goes through RunAsync, so the
 * single connection serves one call at a time. Each appended event reads the driver's head hash,
 * HMACs it together with the event's canonical bytes through the signer, inserts the event and
 * advances the head in the same transaction. The configured table holds current connection state,
 * which reconcile and hardware observation compare against; sendable reads, upload/export marks
 * and status summaries read the events back.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core.DriverUsage;

/// <summary>Now-free durable driver-usage facts and chains in a dedicated database file.</summary>
internal sealed class DriverUsageStore : IAsyncDisposable {
	/// <summary>
	/// Event kinds stored in events.event_kind; the schema CHECK accepts exactly these two strings.
	/// </summary>
	internal const string Configured = "configured";
	internal const string Unconfigured = "unconfigured";
	/// <summary>
	/// Upper bound applied by Bounded, matching the length CHECK on the model and interface
	/// columns.
	/// </summary>
	internal const int MaximumTextLength = 64;
	/// <summary>
	/// Bounds counter message codes (schema: 1 to 32) and also serves in Chain as the required
	/// length of both chain hashes, matching the 32-byte BLOB CHECKs.
	/// </summary>
	internal const int MaximumCodeLength = 32;
	/// <summary>
	/// Matches the uploads.last_reason length CHECK; NoteUploadAsync truncates to it.
	/// </summary>
	internal const int MaximumReasonLength = 128;
	private const string FileName = "driver-usage.db";
	/// <summary>
	/// Written into the identity row on creation; Open rejects any file whose stored version
	/// differs.
	/// </summary>
	private const int SchemaVersion = 1;
	/// <summary>
	/// Applied once to a database that has no tables. The partial index pending_events covers
	/// exactly the rows ReadSendableAsync scans, and the events CHECK forces configuration rows to
	/// carry event_kind and effective_ms while usage rows carry a non-empty period.
	/// </summary>
	private const string Schema = """
		CREATE TABLE identity(singleton INTEGER PRIMARY KEY CHECK(singleton=1), kind TEXT NOT NULL CHECK(kind='driver-usage'),
		  schema_version INTEGER NOT NULL, install_id TEXT NOT NULL) STRICT;
		CREATE TABLE events(seq INTEGER PRIMARY KEY AUTOINCREMENT,
		  kind TEXT NOT NULL CHECK(kind IN ('configuration','usage')),
		  event_id TEXT NOT NULL UNIQUE, organization_id TEXT NOT NULL, driver_id TEXT NOT NULL CHECK(length(driver_id) BETWEEN 1 AND 32),
		  event_kind TEXT CHECK(event_kind IS NULL OR event_kind IN ('configured','unconfigured')),
		  effective_ms INTEGER, period_start_ms INTEGER, period_end_ms INTEGER,
		  minutes INTEGER NOT NULL DEFAULT 0 CHECK(minutes>=0), connects INTEGER NOT NULL DEFAULT 0 CHECK(connects>=0),
		  errors INTEGER NOT NULL DEFAULT 0 CHECK(errors>=0),
		  model TEXT CHECK(model IS NULL OR length(model)<=64), interface TEXT CHECK(interface IS NULL OR length(interface)<=64),
		  prev_hash BLOB NOT NULL CHECK(length(prev_hash)=32), record_hash BLOB NOT NULL UNIQUE CHECK(length(record_hash)=32),
		  uploaded_ticks INTEGER, exported_ticks INTEGER,
		  CHECK((kind='configuration' AND event_kind IS NOT NULL AND effective_ms IS NOT NULL AND period_start_ms IS NULL)
		     OR (kind='usage' AND event_kind IS NULL AND period_start_ms IS NOT NULL AND period_end_ms>period_start_ms))) STRICT;
		CREATE INDEX pending_events ON events(seq) WHERE uploaded_ticks IS NULL;
		CREATE INDEX organization_events ON events(organization_id,seq);
		CREATE TABLE counters(seq INTEGER NOT NULL REFERENCES events(seq), code TEXT NOT NULL CHECK(length(code) BETWEEN 1 AND 32),
		  direction TEXT NOT NULL CHECK(direction IN ('tx','rx')), count INTEGER NOT NULL CHECK(count>0),
		  PRIMARY KEY(seq,code,direction)) STRICT;
		CREATE TABLE heads(driver_id TEXT PRIMARY KEY, record_hash BLOB NOT NULL CHECK(length(record_hash)=32), seq INTEGER NOT NULL) STRICT;
		CREATE TABLE configured(organization_id TEXT NOT NULL, layout_id TEXT NOT NULL, connection_id TEXT NOT NULL,
		  driver_id TEXT NOT NULL, model TEXT, interface TEXT, observed_interface TEXT,
		  PRIMARY KEY(organization_id,layout_id,connection_id)) STRICT;
		CREATE TABLE uploads(singleton INTEGER PRIMARY KEY CHECK(singleton=1), last_upload_ticks INTEGER,
		  last_reason TEXT CHECK(last_reason IS NULL OR length(last_reason)<=128)) STRICT;
		INSERT INTO uploads VALUES(1,NULL,NULL);
		""";
	private readonly SqliteConnection db;
	private readonly IDriverUsageSigner signer;
	/// <summary>
	/// Admits one operation at a time to the shared connection and transactions; RunAsync and
	/// DisposeAsync both acquire it.
	/// </summary>
	private readonly SemaphoreSlim gate = new(1, 1);
	/// <summary>
	/// Read and written only while gate is held.
	/// </summary>
	private bool disposed;

	private DriverUsageStore(SqliteConnection db, IDriverUsageSigner signer)
	{
		this.db = db;
		this.signer = signer;
	}

	/// <summary>
	/// Throws InvalidDataException when WAL cannot be enabled, the identity row is missing or
	/// differs, or quick_check fails; on any failure the connection is disposed before rethrowing.
	/// </summary>
	internal static DriverUsageStore Open(string directory, IDriverUsageSigner signer)
	{
		WorkingStoreFiles.RequireDirectory(directory);
		var path = Path.Combine(directory, FileName);
		// Creates the file empty through WorkingStoreFiles so SQLite opens an existing file.
		// CreateNew throws if another process created it in between.
		if (!File.Exists(path)) using (WorkingStoreFiles.OpenPrivate(path, FileMode.CreateNew)) { }
		WorkingStoreFiles.RequireFile(path);
		// Only companion files that already exist are checked; absent ones are skipped.
		foreach (var companion in new[] { "-journal", "-wal", "-shm" })
			if (File.Exists(path + companion)) WorkingStoreFiles.RequireFile(path + companion, true);
		// Pooling is off, so disposing the connection closes the file handle. DefaultTimeout is
		// one second of waiting on a locked database.
		var builder = new SqliteConnectionStringBuilder {
			DataSource = SqliteFilePath.Native(path), Mode = SqliteOpenMode.ReadWriteCreate,
			Cache = SqliteCacheMode.Private, Pooling = false, DefaultTimeout = 1,
			Vfs = OperatingSystem.IsWindows() ? "win32-longpath" : null,
		};
		var db = new SqliteConnection(builder.ToString());
		try {
			db.Open();
			// foreign_keys is a per-connection setting, so it must be set on every open for the
			// counters→events reference to be enforced.
			Execute(db, null, "PRAGMA trusted_schema=OFF; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON;");
			using (var mode = SessionStatisticsSql.Command(db, null, "PRAGMA journal_mode=WAL")) {
				if (!string.Equals(mode.ExecuteScalar() as string, "wal", StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("driver_usage_wal_unavailable");
			}
			var installId = signer.InstallId.ToString("D");
			// The schema is created only when no table exists at all. A file with some tables but
			// no identity row fails the identity query below instead.
			using (var schema = SessionStatisticsSql.Command(db, null, "SELECT COUNT(*) FROM sqlite_schema WHERE type='table'")) {
				if ((long)schema.ExecuteScalar()! == 0) {
					using var transaction = db.BeginTransaction();
					Execute(db, transaction, Schema);
					Execute(db, transaction, "INSERT INTO identity VALUES(1,'driver-usage',$version,$install)",
						("$version", SchemaVersion), ("$install", installId));
					transaction.Commit();
				}
			}
			// This check makes a file created under a different install id or schema version
			// unusable rather than mixing chains.
			using (var identity = SessionStatisticsSql.Command(db, null, "SELECT schema_version,install_id FROM identity WHERE singleton=1 AND kind='driver-usage'"))
			using (var reader = identity.ExecuteReader()) {
				if (!reader.Read() || reader.GetInt64(0) != SchemaVersion) throw new InvalidDataException("driver_usage_identity_mismatch");
				if (reader.GetString(1) != installId) throw new InvalidDataException("driver_usage_install_changed");
			}
			// quick_check returns the single row "ok" when no problems are found.
			using (var integrity = SessionStatisticsSql.Command(db, null, "PRAGMA quick_check"))
				if (!string.Equals(integrity.ExecuteScalar() as string, "ok", StringComparison.Ordinal))
					throw new InvalidDataException("driver_usage_integrity_failed");
			return new DriverUsageStore(db, signer);
		}
		catch {
			db.Dispose();
			throw;
		}
	}

	internal Guid InstallId => signer.InstallId;

	internal byte[] PublicKey => signer.PublicKey;

	/// <summary>
	/// Signs a caller-built buffer of record hashes; the store does not assemble or check it.
	/// </summary>
	internal byte[] SignBatch(ReadOnlySpan<byte> recordHashes) => signer.SignTelemetryBatch(recordHashes);

	/// <summary>
	/// Brings one layout's configured rows in line with rows and returns the configuration events
	/// appended, in the order they were appended. Duplicate ConnectionIds in rows collapse to the
	/// last one.
	/// </summary>
	internal Task<ImmutableArray<DriverUsageRecord>> ReconcileLayoutAsync(
		Guid organizationId, Guid layoutId, IReadOnlyList<DriverUsageConfiguredRow> rows,
		DateTimeOffset at, CancellationToken cancellationToken = default)
	{
		if (organizationId == Guid.Empty || layoutId == Guid.Empty) throw new InvalidDataException("driver_usage_request_invalid");
		var desired = new Dictionary<string, DriverUsageConfiguredRow>(StringComparer.Ordinal);
		foreach (var row in rows) {
			if (string.IsNullOrWhiteSpace(row.ConnectionId) || !DriverUsageDrivers.KnownIds.Contains(row.DriverId))
				throw new InvalidDataException("driver_usage_request_invalid");
			// The interface is bounded before comparison, so whitespace-only or control-character
			// input compares as null.
			desired[row.ConnectionId] = row with { HardwareInterface = Bounded(row.HardwareInterface) };
		}
		return RunAsync(() => {
			var records = ImmutableArray.CreateBuilder<DriverUsageRecord>();
			using var transaction = db.BeginTransaction();
			var organization = organizationId.ToString("D"); var layout = layoutId.ToString("D");
			// Holds the configured interface column, not observed_interface, so hardware
			// observations never count as a difference here.
			var existing = new Dictionary<string, (string driverId, string? model, string? hardwareInterface)>(StringComparer.Ordinal);
			using (var existingCommand = SessionStatisticsSql.Command(db, transaction,
				"SELECT connection_id,driver_id,model,interface FROM configured WHERE organization_id=$organization AND layout_id=$layout",
				("$organization", organization), ("$layout", layout)))
			using (var reader = existingCommand.ExecuteReader()) {
				while (reader.Read()) existing[reader.GetString(0)] = (reader.GetString(1), NullableText(reader, 2), NullableText(reader, 3));
			}
			// Drivers that lost a connection in this layout. A SortedSet gives a fixed order for
			// the Unconfigured events.
			var changedDrivers = new SortedSet<string>(StringComparer.Ordinal);
			// Ordinal key order makes the appended event sequence identical for identical input.
			foreach (var item in existing.OrderBy(pair => pair.Key, StringComparer.Ordinal)) {
				if (!desired.TryGetValue(item.Key, out var next) || next.DriverId != item.Value.driverId) {
					Execute(db, transaction, "DELETE FROM configured WHERE organization_id=$organization AND layout_id=$layout AND connection_id=$connection",
						("$organization", organization), ("$layout", layout), ("$connection", item.Key));
					changedDrivers.Add(item.Value.driverId);
				}
			}
			// Example: existing {c1:A} and desired {c1:B} deletes c1 above (A marked changed),
			// upserts c1 with B and appends Configured B, then appends Unconfigured A unless A is
			// still configured elsewhere in the organization.
			foreach (var item in desired.OrderBy(pair => pair.Key, StringComparer.Ordinal)) {
				// An unchanged driver with a changed interface is upserted too. Its row keeps its
				// key, and model and observed_interface are reset to NULL.
				if (!existing.TryGetValue(item.Key, out var previous) || previous.driverId != item.Value.DriverId ||
					previous.hardwareInterface != item.Value.HardwareInterface) {
					Execute(db, transaction,
						"INSERT INTO configured(organization_id,layout_id,connection_id,driver_id,model,interface,observed_interface) " +
						"VALUES($organization,$layout,$connection,$driver,NULL,$interface,NULL) " +
						"ON CONFLICT(organization_id,layout_id,connection_id) DO UPDATE SET driver_id=excluded.driver_id," +
						"model=NULL,interface=excluded.interface,observed_interface=NULL",
						("$organization", organization), ("$layout", layout), ("$connection", item.Key),
						("$driver", item.Value.DriverId), ("$interface", (object?)item.Value.HardwareInterface ?? DBNull.Value));
					// One Configured event per upserted connection, so two connections moving to
					// the same driver yield two events.
					records.Add(AppendConfigurationCore(transaction, organizationId, item.Value.DriverId, Configured, at, null, item.Value.HardwareInterface));
				}
			}
			// StillConfigured looks across every layout of the organization, so a driver kept by
			// another layout gets no Unconfigured event.
			foreach (var driverId in changedDrivers) {
				if (!StillConfigured(transaction, organization, driverId))
					records.Add(AppendConfigurationCore(transaction, organizationId, driverId, Unconfigured, at, null, null));
			}
			// All deletes, upserts and events commit together; an exception disposes the
			// transaction uncommitted.
			transaction.Commit();
			return records.ToImmutable();
		}, cancellationToken);
	}

	/// <summary>
	/// Returns null when no configured row matches organization, layout, connection and driver, or
	/// when the merged values equal the current ones.
	/// </summary>
	internal Task<DriverUsageRecord?> ObserveHardwareAsync(Guid organizationId, Guid layoutId, string connectionId,
		string driverId, string? model, string? hardwareInterface, DateTimeOffset at, CancellationToken cancellationToken = default)
	{
		// Bounding happens before the null check, so a call whose values are all whitespace is
		// rejected.
		model = Bounded(model); hardwareInterface = Bounded(hardwareInterface);
		if (organizationId == Guid.Empty || layoutId == Guid.Empty || string.IsNullOrWhiteSpace(connectionId) || !DriverUsageDrivers.KnownIds.Contains(driverId) ||
			(model is null && hardwareInterface is null))
			throw new InvalidDataException("driver_usage_request_invalid");
		return RunAsync(() => {
			using var transaction = db.BeginTransaction();
			string? currentModel = null, currentInterface = null; var found = false;
			// The current interface is the observed value when present, else the configured one.
			using (var read = SessionStatisticsSql.Command(db, transaction,
				"SELECT model,COALESCE(observed_interface,interface) FROM configured\nWHERE organization_id=$organization AND layout_id=$layout AND connection_id=$connection AND driver_id=$driver",
				("$organization", organizationId.ToString("D")), ("$layout", layoutId.ToString("D")),
				("$connection", connectionId), ("$driver", driverId)))
			using (var reader = read.ExecuteReader())
				if (reader.Read()) { found = true; currentModel = NullableText(reader, 0); currentInterface = NullableText(reader, 1); }
			// A null argument keeps the current value. Example: current (null, "usb") plus call
			// (model "X", null) gives ("X", "usb"), which differs, so the row is updated and an
			// event appended.
			var nextModel = model ?? currentModel;
			var nextInterface = hardwareInterface ?? currentInterface;
			// Returning here disposes the transaction without committing; only a read took place.
			if (!found || (nextModel == currentModel && nextInterface == currentInterface)) return null;
			Execute(db, transaction,
				"UPDATE configured SET model=$model,observed_interface=$interface\nWHERE organization_id=$organization AND layout_id=$layout AND connection_id=$connection AND driver_id=$driver",
				("$model", (object?)nextModel ?? DBNull.Value), ("$interface", (object?)nextInterface ?? DBNull.Value), ("$organization", organizationId.ToString("D")),
				("$layout", layoutId.ToString("D")), ("$connection", connectionId), ("$driver", driverId));
			// Carries the merged model and interface, not only the fields that changed.
			var record = AppendConfigurationCore(transaction, organizationId, driverId, Configured, at, nextModel, nextInterface);
			transaction.Commit();
			return record;
		}, cancellationToken);
	}

	/// <summary>
	/// Appends one usage period for a driver, with its counters in the same transaction, and
	/// returns the stored record.
	/// </summary>
	internal Task<DriverUsageRecord> AppendUsageAsync(
		Guid organizationId, string driverId, DateTimeOffset periodStart, DateTimeOffset periodEnd,
		int minutes, int connects, int errors, IReadOnlyList<DriverUsageCounter> counters,
		CancellationToken cancellationToken = default)
	{
		// Rejects negative totals, empty periods, counters with a non-positive count, an unknown
		// direction or a bad code, and any repeated (code, direction) pair.
		if (organizationId == Guid.Empty || !DriverUsageDrivers.KnownIds.Contains(driverId) || periodEnd <= periodStart ||
			minutes < 0 || connects < 0 || errors < 0 || counters.Any(counter => counter.Count <= 0 ||
				counter.Direction is not ("tx" or "rx") || string.IsNullOrEmpty(counter.MessageCode) || counter.MessageCode.Length > MaximumCodeLength) ||
			counters.Select(counter => (counter.MessageCode, counter.Direction)).Distinct().Count() != counters.Count)
			throw new InvalidDataException("driver_usage_request_invalid");
		// Counters are put in canonical order once. The same order feeds the canonical bytes, the
		// inserts and the returned record.
		var ordered = DriverUsageCanonical.Ordered(counters).ToImmutableArray();
		return RunAsync(() => {
			using var transaction = db.BeginTransaction();
			var start = DriverUsageCanonical.UnixMs(periodStart); var end = DriverUsageCanonical.UnixMs(periodEnd);
			// The second value Chain returns is the HMAC record hash. It is stored as record_hash,
			// becomes the new head and is the input to EventId.
			var (previous, canonical) = Chain(transaction, driverId,
				DriverUsageCanonical.Usage(organizationId, signer.InstallId, driverId, start, end, minutes, connects, errors, ordered));
			// The event id is derived from the record hash.
			var eventId = DriverUsageCanonical.EventId(canonical);
			long sequence;
			using (var command = SessionStatisticsSql.Command(db, transaction,
				"INSERT INTO events(kind,event_id,organization_id,driver_id,period_start_ms,period_end_ms,minutes,connects,errors,prev_hash,record_hash)\n" +
				"VALUES('usage',$id,$organization,$driver,$start,$end,$minutes,$connects,$errors,$prev,$record) RETURNING seq",
				("$id", eventId.ToString("D")), ("$organization", organizationId.ToString("D")), ("$driver", driverId),
				("$start", start), ("$end", end), ("$minutes", minutes), ("$connects", connects),
				("$errors", errors), ("$prev", previous), ("$record", canonical)))
				sequence = (long)command.ExecuteScalar()!;
			foreach (var counter in ordered) Execute(db, transaction, "INSERT INTO counters(seq,code,direction,count) VALUES($seq,$code,$direction,$count)",
				("$seq", sequence), ("$code", counter.MessageCode), ("$direction", counter.Direction), ("$count", counter.Count));
			// Advancing the head inside the transaction means the next append for this driver
			// chains from this record only if this one commits.
			MoveHead(transaction, driverId, canonical, sequence);
			transaction.Commit();
			// Times come back at millisecond precision, as stored, rather than as passed in.
			return new DriverUsageRecord(sequence, eventId, false, organizationId, driverId, null, null,
				DateTimeOffset.FromUnixTimeMilliseconds(start), DateTimeOffset.FromUnixTimeMilliseconds(end), minutes,
				connects, errors, null, null, previous, canonical, ordered);
		}, cancellationToken);
	}

	/// <summary>
	/// Returns up to limit rows in seq order among rows not yet uploaded. With export set and
	/// includeExported false, rows already exported are skipped too.
	/// </summary>
	internal Task<ImmutableArray<DriverUsageRecord>> ReadSendableAsync(Guid organizationId, int limit,
		bool export = false, bool includeExported = false, CancellationToken cancellationToken = default) =>
		RunAsync(() => {
			// Withholding a foreign organization's rows must not starve this
			// organization's still-sendable rows behind them.
			var selected = new List<(long Sequence, DriverUsageRecord Record)>();
			var foreign = new HashSet<string>(StringComparer.Ordinal);
			var organization = organizationId.ToString("D");
			using (var command = SessionStatisticsSql.Command(db, null,
				"SELECT seq,event_id,kind,organization_id,driver_id,event_kind,effective_ms,period_start_ms,period_end_ms,\n" +
				"  minutes,connects,errors,model,interface,prev_hash,record_hash,exported_ticks\n" +
				"FROM events WHERE uploaded_ticks IS NULL ORDER BY seq"))
			using (var reader = command.ExecuteReader()) {
				// Reading stops once limit rows are selected; a limit of zero or less returns
				// nothing.
				while (reader.Read() && selected.Count < limit) {
					var driverId = reader.GetString(4);
					// Once a driver meets a row from another organization, none of its later rows
					// are returned in this call. Example: pending seq 1 (A,x), 2 (B,x), 3 (A,x), 4
					// (A,y) read for A returns seq 1 and 4.
					if (foreign.Contains(driverId)) continue;
					if (reader.GetString(3) != organization) { foreign.Add(driverId); continue; }
					// An exported row is skipped without marking the driver foreign, so that
					// driver's later rows can still be selected.
					if (export && !includeExported && !reader.IsDBNull(16)) continue;
					selected.Add((reader.GetInt64(0), Read(reader)));
				}
			}
			// Counters are loaded per row only after the event reader has been disposed.
			return selected.Select(pair => pair.Record with { Counters = ReadCounters(pair.Sequence) }).ToImmutableArray();
		}, cancellationToken);

	/// <summary>
	/// Returns every event, uploaded or not, in seq order with its counters.
	/// </summary>
	internal Task<ImmutableArray<DriverUsageRecord>> ReadAllAsync(CancellationToken cancellationToken = default) =>
		RunAsync(() => {
			var rows = new List<DriverUsageRecord>();
			using (var command = SessionStatisticsSql.Command(db, null,
				"SELECT seq,event_id,kind,organization_id,driver_id,event_kind,effective_ms,period_start_ms,period_end_ms,\n" +
				"  minutes,connects,errors,model,interface,prev_hash,record_hash FROM events ORDER BY seq"))
			using (var reader = command.ExecuteReader()) while (reader.Read()) rows.Add(Read(reader));
			return rows.Select(row => row with { Counters = ReadCounters(row.Sequence) }).ToImmutableArray();
		}, cancellationToken);

	/// <summary>
	/// Only rows whose uploaded_ticks is still NULL are stamped. The uploads row also gets the time
	/// and its reason is cleared, even when sequences is empty.
	/// </summary>
	internal Task MarkUploadedAsync(IReadOnlyCollection<long> sequences, DateTimeOffset at, CancellationToken cancellationToken = default) =>
		MarkAsync("uploaded_ticks", sequences, at, cancellationToken, true);

	internal Task MarkExportedAsync(IReadOnlyCollection<long> sequences, DateTimeOffset at, CancellationToken cancellationToken = default) =>
		MarkAsync("exported_ticks", sequences, at, cancellationToken, false);

	/// <summary>
	/// Records a reason without changing last_upload_ticks; null clears it.
	/// </summary>
	internal Task NoteUploadAsync(string? reason, CancellationToken cancellationToken = default)
	{
		// Truncation keeps the value within the column CHECK instead of failing the update.
		if (reason is not null && reason.Length > MaximumReasonLength) reason = reason[..MaximumReasonLength];
		return RunAsync(() => {
			Execute(db, null, "UPDATE uploads SET last_reason=$reason WHERE singleton=1", ("$reason", (object?)reason ?? DBNull.Value));
			return true;
		}, cancellationToken);
	}

	/// <summary>
	/// Counts this organization's events by state and reports, per driver, configuration plus usage
	/// since monthStart, sorted by driver id.
	/// </summary>
	internal Task<DriverUsageStoreStatus> ReadStatusAsync(Guid organizationId, DateTimeOffset monthStart, CancellationToken cancellationToken = default) =>
		RunAsync(() => {
			var organization = organizationId.ToString("D");
			int configuration = 0, usage = 0, uploaded = 0;
			using (var counts = SessionStatisticsSql.Command(db, null,
				"SELECT kind, uploaded_ticks IS NULL, COUNT(*) FROM events WHERE organization_id=$organization GROUP BY kind, uploaded_ticks IS NULL",
				("$organization", organization)))
			using (var reader = counts.ExecuteReader())
				while (reader.Read()) {
					// Example: groups (usage,pending,5), (configuration,pending,2),
					// (usage,uploaded,7), (configuration,uploaded,3) give configuration 2, usage
					// 5, uploaded 10. The checked cast throws OverflowException on counts beyond
					// int.
					var count = checked((int)reader.GetInt64(2));
					// The second column is 1 for pending rows and 0 for uploaded ones; uploaded
					// rows are counted regardless of kind.
					if (reader.GetInt64(1) == 0) uploaded += count;
					else if (reader.GetString(0) == "configuration") configuration += count;
					else usage += count;
				}
			DateTimeOffset? last = null; string? reason = null;
			using (var upload = SessionStatisticsSql.Command(db, null, "SELECT last_upload_ticks,last_reason FROM uploads WHERE singleton=1"))
			using (var reader = upload.ExecuteReader())
				if (reader.Read()) { if (!reader.IsDBNull(0)) last = new DateTimeOffset(reader.GetInt64(0), TimeSpan.Zero); reason = NullableText(reader, 1); }
			var states = new SortedDictionary<string, DriverUsageDriverState>(StringComparer.Ordinal);
			// Groups across all layouts. When connections disagree, MAX picks the greatest
			// non-null model and interface by SQLite's text comparison.
			using (var configured = SessionStatisticsSql.Command(db, null,
				"SELECT driver_id,MAX(model),MAX(COALESCE(observed_interface,interface)) FROM configured WHERE organization_id=$organization GROUP BY driver_id",
				("$organization", organization)))
			using (var reader = configured.ExecuteReader())
				while (reader.Read()) states[reader.GetString(0)] = new DriverUsageDriverState(
					reader.GetString(0), true, NullableText(reader, 1), NullableText(reader, 2), 0, 0);
			// Only a lower bound: usage periods starting at or after monthStart count, uploaded or
			// not, with no end limit.
			var monthStartMs = DriverUsageCanonical.UnixMs(monthStart);
			// The correlated subquery sums counter counts over the same set of usage events,
			// giving messages per driver or 0 when none.
			using (var counts = SessionStatisticsSql.Command(db, null,
				"SELECT e.driver_id, SUM(e.minutes), COALESCE((SELECT SUM(c.count) FROM counters c JOIN events f ON f.seq=c.seq\n" +
				"  WHERE f.organization_id=$organization AND f.driver_id=e.driver_id AND f.kind='usage' AND f.period_start_ms>=$start),0)\n" +
				"FROM events e WHERE e.organization_id=$organization AND e.kind='usage' AND e.period_start_ms>=$start GROUP BY e.driver_id",
				("$organization", organization), ("$start", monthStartMs)))
			using (var reader = counts.ExecuteReader())
				while (reader.Read()) {
					var driverId = reader.GetString(0);
					// A driver with usage but no configured row is reported with the configured
					// flag false.
					var state = states.GetValueOrDefault(driverId) ?? new DriverUsageDriverState(driverId, false, null, null, 0, 0);
					states[driverId] = state with {
						ConnectedMinutesThisMonth = checked((int)reader.GetInt64(1)),
						MessagesThisMonth = reader.GetInt64(2)
					};
				}
			// The values come out in ordinal driver-id order because of the SortedDictionary.
			return new DriverUsageStoreStatus(configuration, usage, uploaded, last, reason, ImmutableCollectionsMarshal.AsImmutableArray(states.Values.ToArray()));
		}, cancellationToken);

	/// <summary>
	/// column is spliced into the SQL text; the callers above pass uploaded_ticks or
	/// exported_ticks. Unknown sequences and rows already marked are left unchanged, so the first
	/// mark time wins.
	/// </summary>
	private Task MarkAsync(string column, IReadOnlyCollection<long> sequences, DateTimeOffset at,
		CancellationToken cancellationToken, bool recordUpload) => RunAsync(() => {
			using var transaction = db.BeginTransaction();
			foreach (var sequence in sequences)
				Execute(db, transaction, $"UPDATE events SET {column}=$at WHERE seq=$seq AND {column} IS NULL",
					("$at", at.UtcTicks), ("$seq", sequence));
			// Only uploads update the uploads singleton; exports leave it alone.
			if (recordUpload)
				Execute(db, transaction, "UPDATE uploads SET last_upload_ticks=$at,last_reason=NULL WHERE singleton=1", ("$at", at.UtcTicks));
			transaction.Commit();
			return true;
		}, cancellationToken);

	/// <summary>
	/// Runs inside the caller's transaction and commits nothing itself; the caller's commit makes
	/// the event and head move durable together.
	/// </summary>
	private DriverUsageRecord AppendConfigurationCore(SqliteTransaction transaction, Guid organizationId, string driverId,
		string eventKind, DateTimeOffset at, string? model, string? hardwareInterface)
	{
		// Configuration events are timestamped at millisecond precision; the returned record uses
		// the same value.
		var effective = DriverUsageCanonical.UnixMs(at);
		var (previous, canonical) = Chain(transaction, driverId,
			DriverUsageCanonical.Configuration(organizationId, signer.InstallId, driverId, eventKind, effective, model, hardwareInterface));
		var eventId = DriverUsageCanonical.EventId(canonical);
		long sequence;
		using (var command = SessionStatisticsSql.Command(db, transaction,
			"INSERT INTO events(kind,event_id,organization_id,driver_id,event_kind,effective_ms,model,interface,prev_hash,record_hash)\n" +
			"VALUES('configuration',$id,$organization,$driver,$kind,$effective,$model,$interface,$prev,$record) RETURNING seq",
			("$id", eventId.ToString("D")), ("$organization", organizationId.ToString("D")), ("$driver", driverId),
			("$kind", eventKind), ("$effective", effective), ("$model", (object?)model ?? DBNull.Value),
			("$interface", (object?)hardwareInterface ?? DBNull.Value),
			("$prev", previous), ("$record", canonical)))
			sequence = (long)command.ExecuteScalar()!;
		MoveHead(transaction, driverId, canonical, sequence);
		return new DriverUsageRecord(sequence, eventId, true, organizationId, driverId, eventKind,
			DateTimeOffset.FromUnixTimeMilliseconds(effective), null, null, 0, 0, 0, model, hardwareInterface,
			previous, canonical, ImmutableArray<DriverUsageCounter>.Empty);
	}

	/// <summary>
	/// Uses Genesis as the previous hash for a driver with no head yet. Both hashes must be 32
	/// bytes or the append fails with driver_usage_integrity_failed, which rolls back the caller's
	/// transaction.
	/// </summary>
	private (byte[] Previous, byte[] Canonical) Chain(SqliteTransaction transaction, string driverId, byte[] canonical)
	{
		byte[] previous;
		using (var head = SessionStatisticsSql.Command(db, transaction, "SELECT record_hash FROM heads WHERE driver_id=$driver", ("$driver", driverId)))
			previous = head.ExecuteScalar() as byte[] ?? DriverUsageCanonical.Genesis();
		if (previous.Length != MaximumCodeLength) throw new InvalidDataException("driver_usage_integrity_failed");
		// Each record hash covers the previous hash, so changing or removing an earlier event
		// changes every later hash in that driver's chain.
		var record = signer.ComputeHmac(DriverUsageCanonical.ChainInput(previous, canonical));
		if (record.Length != MaximumCodeLength) throw new InvalidDataException("driver_usage_integrity_failed");
		return (previous, record);
	}

	/// <summary>
	/// Keyed by driver only, so configuration and usage events from all organizations share one
	/// chain per driver.
	/// </summary>
	private void MoveHead(SqliteTransaction transaction, string driverId, byte[] record, long sequence)
		=> Execute(db, transaction, "INSERT INTO heads(driver_id,record_hash,seq) VALUES($driver,$record,$seq)\n" +
			"ON CONFLICT(driver_id) DO UPDATE SET record_hash=excluded.record_hash,seq=excluded.seq",
			("$driver", driverId), ("$record", record), ("$seq", sequence));

	/// <summary>
	/// True when the organization has any configured row for the driver, in any layout.
	/// </summary>
	private bool StillConfigured(SqliteTransaction transaction, string organization, string driverId)
	{
		using var command = SessionStatisticsSql.Command(db, transaction,
			"SELECT EXISTS(SELECT 1 FROM configured WHERE organization_id=$organization AND driver_id=$driver)",
			("$organization", organization), ("$driver", driverId));
		return (long)command.ExecuteScalar()! == 1;
	}

	/// <summary>
	/// Reads through its own command on the connection; callers invoke it after their event reader
	/// is closed.
	/// </summary>
	private ImmutableArray<DriverUsageCounter> ReadCounters(long sequence)
	{
		var builder = ImmutableArray.CreateBuilder<DriverUsageCounter>();
		using (var command = SessionStatisticsSql.Command(db, null,
			"SELECT code,direction,count FROM counters WHERE seq=$seq ORDER BY code,direction", ("$seq", sequence)))
		using (var reader = command.ExecuteReader())
			while (reader.Read()) builder.Add(new DriverUsageCounter(reader.GetString(0), reader.GetString(1), checked((int)reader.GetInt64(2))));
		// Re-sorted by the canonical rule, so the order matches what was hashed even if it differs
		// from SQL's ORDER BY.
		return DriverUsageCanonical.Ordered(builder).ToImmutableArray();
	}

	/// <summary>
	/// Expects the column order of the two event SELECTs above. Counters are left empty for the
	/// caller to fill.
	/// </summary>
	private static DriverUsageRecord Read(SqliteDataReader reader)
	{
		DateTimeOffset? At(int column) => reader.IsDBNull(column) ? null :
			DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(column));
		var configuration = reader.GetString(2) == "configuration";
		// Inside checked, a stored total beyond int range throws OverflowException rather than
		// wrapping. Guid.Parse throws on a malformed id.
		return checked(new DriverUsageRecord(reader.GetInt64(0), Guid.Parse(reader.GetString(1)), configuration,
			Guid.Parse(reader.GetString(3)), reader.GetString(4), NullableText(reader, 5), At(6),
			At(7), At(8), (int)reader.GetInt64(9), (int)reader.GetInt64(10), (int)reader.GetInt64(11),
			NullableText(reader, 12), NullableText(reader, 13), (byte[])reader.GetValue(14), (byte[])reader.GetValue(15),
			ImmutableArray<DriverUsageCounter>.Empty));
	}

	private static string? NullableText(SqliteDataReader reader, int column) => reader.IsDBNull(column) ? null : reader.GetString(column);

	/// <summary>
	/// Normalizes free text to null or at most 64 characters. Example: " USB\tport " loses the tab
	/// and outer spaces and becomes "USBport".
	/// </summary>
	internal static string? Bounded(string? value) {
		if (string.IsNullOrWhiteSpace(value)) return null;
		// Control characters are removed rather than replaced, so the text on each side joins.
		var cleaned = new string([.. value.Where(character => !char.IsControl(character))]).Trim();
		if (cleaned.Length == 0) return null;
		if (cleaned.Length <= MaximumTextLength) return cleaned;
		// Cuts at 64 characters, then drops trailing whitespace the cut exposed, so the result can
		// be shorter than 64.
		return cleaned[..MaximumTextLength].TrimEnd();
	}

	/// <summary>
	/// work runs synchronously while the gate is held, so a long query delays every other call.
	/// Cancellation applies only while waiting for the gate.
	/// </summary>
	private async Task<T> RunAsync<T>(Func<T> work, CancellationToken cancellationToken)
	{
		await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		// The disposed check comes after acquiring the gate, so a call queued behind DisposeAsync
		// throws ObjectDisposedException instead of using a closed connection.
		try { ObjectDisposedException.ThrowIf(disposed, this); return work(); }
		finally { gate.Release(); }
	}

	/// <summary>
	/// Runs one statement for its effect; any result rows are ignored.
	/// </summary>
	private static void Execute(SqliteConnection connection, SqliteTransaction? transaction,
		string sql, params (string, object?)[] values)
	{
		using var command = SessionStatisticsSql.Command(connection, transaction, sql, values);
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// Waits for the running operation to finish before closing the connection. Later calls return
	/// immediately. The semaphore itself is not disposed, so calls waiting on it can still acquire
	/// it and see disposed.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		await gate.WaitAsync().ConfigureAwait(false);
		try {
			if (disposed) return;
			disposed = true;
			await db.DisposeAsync().ConfigureAwait(false);
		}
		finally { gate.Release(); }
	}
}
