/*
 * Reads rows of local_sessions through WorkingStoreDatabase, always filtered to the layout given
 * at construction. ByOpsId and ByGameplayId first check the caller's layout id against that
 * layout, then look up a single row through One. ListOpen runs its own query for sessions that are
 * not completed. Row maps the Columns order to a session, and Time and Id throw
 * InvalidDataException on malformed stored values. Text writes timestamps in the round-trip form
 * that Time reads back.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Reads the local_sessions rows of one mounted layout. Rows of another layout are never returned.
/// </summary>
internal sealed class LocalPackageSessions(WorkingStoreDatabase database, Guid layout)
{
    /// <summary>
    /// Row reads these columns by position, 0 through 16, so reordering or inserting a column here
    /// needs the same change there.
    /// </summary>
    internal const string Columns = "creation_request_id,gameplay_session_id,ops_session_id,layout_id,name,host_role,era,mode,status,created_at_utc,updated_at_utc,completed_at_utc,participant_id,participant_display_name,participant_type,participant_authority_level,participant_joined_at_utc";

    internal LocalPackageSessionResult ByOpsId(Guid layoutId, Guid opsSession)
    {
        // An empty layout id is refused even when the mounted layout itself is empty, and a
        // mismatch returns a reason code instead of throwing.
        if (layoutId == Guid.Empty || layoutId != layout) return new(null, "layout_identity_mismatch");
        // An empty key is answered as not found without touching the database.
        if (opsSession == Guid.Empty) return new(null, "local_session_not_found");
        var session = database.Read(connection => One(connection, null, "ops_session_id", opsSession));
        return session is null ? new(null, "local_session_not_found") : new(session, null);
    }

    internal LocalPackageSessionResult ByGameplayId(Guid layoutId, Guid gameplaySession)
    {
        if (layoutId == Guid.Empty || layoutId != layout) return new(null, "layout_identity_mismatch");
        if (gameplaySession == Guid.Empty) return new(null, "local_session_not_found");
        var session = database.Read(connection => One(connection, null, "gameplay_session_id", gameplaySession));
        return session is null ? new(null, "local_session_not_found") : new(session, null);
    }

    /// <summary>
    /// Every session of the layout that is not completed, most recently updated first.
    /// </summary>
    internal LocalPackageSessionList ListOpen(Guid layoutId)
    {
        if (layoutId == Guid.Empty || layoutId != layout) return new([], "layout_identity_mismatch");
        return new(database.Read(connection =>
        {
            using var command = connection.CreateCommand();
            // Descending text order on updated_at_utc matches time order for values written by
            // Text, which are all UTC in the same format.
            command.CommandText = "SELECT " + Columns + " FROM local_sessions WHERE layout_id=$layout AND status<>'completed' ORDER BY updated_at_utc DESC";
            command.Parameters.AddWithValue("$layout", layout.ToString("D"));
            using var reader = command.ExecuteReader();
            var sessions = new List<LocalPackageSession>();
            while (reader.Read()) sessions.Add(Row(reader));
            return sessions;
        }), null);
    }

    internal LocalPackageSession? One(SqliteConnection connection, SqliteTransaction? transaction, string keyColumn, Guid key)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // keyColumn is spliced into the SQL text, so it must be a column name, while the key and
        // the layout are bound as "D" strings, the form that Id parses.
        command.CommandText = "SELECT " + Columns + " FROM local_sessions WHERE " + keyColumn + "=$key AND layout_id=$layout";
        command.Parameters.AddWithValue("$key", key.ToString("D"));
        command.Parameters.AddWithValue("$layout", layout.ToString("D"));
        using var reader = command.ExecuteReader();
        // Only the first matching row is read; any further match is ignored.
        return reader.Read() ? Row(reader) : null;
    }

    private static LocalPackageSession Row(SqliteDataReader reader)
    {
        // The participant is null when participant_id is NULL, while other missing participant
        // text becomes "" and a missing join time becomes default.
        LocalPackageParticipant? participant = reader.IsDBNull(12) ? null : new(
            reader.GetString(12),
            reader.IsDBNull(13) ? "" : reader.GetString(13),
            reader.IsDBNull(14) ? "" : reader.GetString(14),
            reader.IsDBNull(15) ? "" : reader.GetString(15),
            reader.IsDBNull(16) ? default : Time(reader.GetString(16)));
        // Column 7 (mode) is passed last, after participant, and column 8 (status) comes before
        // the timestamps.
        return new(
            Id(reader.GetString(0)), Id(reader.GetString(1)), Id(reader.GetString(2)), Id(reader.GetString(3)),
            reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(8),
            Time(reader.GetString(9)), Time(reader.GetString(10)), reader.IsDBNull(11) ? null : Time(reader.GetString(11)),
            participant, reader.GetString(7));
    }

    /// <summary>
    /// The value is converted to UTC first, so the stored text always carries the +00:00 offset.
    /// </summary>
    internal static string Text(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the stored offset, and a parse failure throws out of the surrounding
    /// database.Read.
    /// </summary>
    private static DateTimeOffset Time(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed : throw new InvalidDataException("Local session timestamp is malformed.");

    /// <summary>
    /// Only the hyphenated 36-character form is accepted, so braced or bare-hex ids are treated as
    /// malformed.
    /// </summary>
    private static Guid Id(string value) =>
        Guid.TryParseExact(value, "D", out var id) ? id : throw new InvalidDataException("Local session identity is malformed.");
}
