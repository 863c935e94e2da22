/*
 * Writes the local session rows of one layout inside database.ExecuteExclusive, where each change
 * deletes the old row and inserts the new one in one committed transaction. Create is idempotent
 * on the creation request id. Join, ResumeGameplay and Transition share Change, which refuses
 * completed sessions and reports an unchanged commit when an edit makes no difference. Rollback
 * uses a commit's before and after rows and restores the previous row only while the stored row
 * still equals the committed one.
 */
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Writes the local_sessions rows of one mounted layout. Every write commits one generation and
/// returns the row before and after it, so the caller can roll it back.
/// </summary>
internal sealed class LocalPackageSessionWriter(WorkingStoreDatabase database, Guid layout, TimeProvider? clock = null)
{
    /// <summary>
    /// Without a clock, the system time provider stamps updates and completions.
    /// </summary>
    private readonly TimeProvider time = clock ?? TimeProvider.System;
    private readonly LocalPackageSessions sessions = new(database, layout);

    /// <summary>
    /// A repeated creation request returns the stored session unchanged; a request id reused with
    /// other values is refused.
    /// </summary>
    internal LocalPackageSessionWriteResult Create(LocalPackageSession session) => database.ExecuteExclusive(() =>
    {
        if (session.LayoutId != layout) return LocalPackageSessionWriteResult.Refuse("layout_identity_mismatch");
        var existing = database.Read(connection => sessions.One(connection, null, "creation_request_id", session.CreationRequestId));
        // A replay matches on Name, HostRole, Era and Mode only. It returns an unchanged commit
        // holding the stored row as both current and previous, at the current generation.
        if (existing is not null)
            return existing.Name == session.Name && existing.HostRole == session.HostRole && existing.Era == session.Era && existing.Mode == session.Mode
                ? new LocalPackageSessionWriteResult(new(false, existing, existing, database.Generation), null)
                : LocalPackageSessionWriteResult.Refuse("local_session_request_conflict");
        // The session is stored as given, including its status and timestamps.
        var generation = database.Commit((connection, transaction) => Insert(connection, transaction, session));
        return new LocalPackageSessionWriteResult(new(true, session, null, generation), null);
    });

    /// <summary>
    /// The session lookup runs when the arguments are evaluated, before Change enters
    /// ExecuteExclusive. An equal participant record makes no change.
    /// </summary>
    internal LocalPackageSessionWriteResult Join(Guid layoutId, Guid ops, LocalPackageParticipant participant) =>
        Change(layoutId, sessions.ByOpsId(layoutId, ops), current =>
            current.Participant == participant ? current : current with { Participant = participant });

    /// <summary>
    /// Only the status is changed, and Change still refuses a completed session.
    /// </summary>
    internal LocalPackageSessionWriteResult ResumeGameplay(Guid layoutId, Guid gameplay) =>
        Change(layoutId, sessions.ByGameplayId(layoutId, gameplay), current =>
            current.Status == "active" ? current : current with { Status = "active" });

    /// <summary>
    /// Any action without a switch arm maps to null, which Change refuses as
    /// local_session_action_invalid.
    /// </summary>
    internal LocalPackageSessionWriteResult Transition(Guid layoutId, Guid ops, LocalPackageSessionAction action) =>
        Change(layoutId, sessions.ByOpsId(layoutId, ops), current => action switch
        {
            LocalPackageSessionAction.Complete => current with { Status = "completed", CompletedAtUtc = time.GetUtcNow() },
            _ => null
        });

    /// <summary>
    /// Puts the previous row back, or removes a row the commit created. Returns null when done.
    /// </summary>
    internal string? Rollback(LocalPackageSessionCommit commit) => database.ExecuteExclusive(() =>
    {
        // An unchanged commit wrote nothing, so there is nothing to undo.
        if (!commit.Changed) return null;
        if (commit.Current.LayoutId != layout) return "layout_identity_mismatch";
        var stored = database.Read(connection => sessions.One(connection, null, "gameplay_session_id", commit.Current.GameplaySessionId));
        // If the stored row differs from the one this commit wrote, the rollback refuses rather
        // than overwrite the newer row.
        if (stored != commit.Current) return "local_session_changed_since_commit";
        database.Commit((connection, transaction) =>
        {
            // A commit from Create has no previous row, so the rollback only deletes the created
            // row.
            Delete(connection, transaction, commit.Current.GameplaySessionId);
            if (commit.Previous is { } previous) Insert(connection, transaction, previous);
        });
        return null;
    });

    private LocalPackageSessionWriteResult Change(Guid layoutId, LocalPackageSessionResult found, Func<LocalPackageSession, LocalPackageSession?> change) => database.ExecuteExclusive(() =>
    {
        if (layoutId != layout) return LocalPackageSessionWriteResult.Refuse("layout_identity_mismatch");
        if (!found.Accepted) return LocalPackageSessionWriteResult.Refuse(found.Reason ?? "local_session_not_found");
        var current = found.Session!;
        // Completed is terminal: no later change applies, including resuming.
        if (current.Status == "completed") return LocalPackageSessionWriteResult.Refuse("local_session_completed");
        var desired = change(current);
        if (desired is null) return LocalPackageSessionWriteResult.Refuse("local_session_action_invalid");
        // A no-op edit returns the row as both current and previous at the current generation,
        // without stamping UpdatedAtUtc.
        if (desired == current) return new LocalPackageSessionWriteResult(new(false, current, current, database.Generation), null);
        // The update time is stamped only when something actually changes.
        desired = desired with { UpdatedAtUtc = time.GetUtcNow() };
        var generation = database.Commit((connection, transaction) =>
        {
            // Delete and insert share one transaction, so the row is replaced as a whole.
            Delete(connection, transaction, current.GameplaySessionId);
            Insert(connection, transaction, desired);
        });
        return new LocalPackageSessionWriteResult(new(true, desired, current, generation), null);
    });

    private static void Delete(SqliteConnection connection, SqliteTransaction transaction, Guid gameplay)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Rows are keyed by the gameplay session id, written in "D" format as in Insert.
        command.CommandText = "DELETE FROM local_sessions WHERE gameplay_session_id=$id";
        command.Parameters.AddWithValue("$id", gameplay.ToString("D"));
        command.ExecuteNonQuery();
    }

    private static void Insert(SqliteConnection connection, SqliteTransaction transaction, LocalPackageSession session)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO local_sessions(" + LocalPackageSessions.Columns + ") VALUES($request,$gameplay,$ops,$layout,$name,$role,$era,$mode,$status,$created,$updated,$completed,$pid,$pname,$ptype,$plevel,$pjoined)";
        var participant = session.Participant;
        command.Parameters.AddWithValue("$request", session.CreationRequestId.ToString("D"));
        command.Parameters.AddWithValue("$gameplay", session.GameplaySessionId.ToString("D"));
        command.Parameters.AddWithValue("$ops", session.OpsSessionId.ToString("D"));
        command.Parameters.AddWithValue("$layout", session.LayoutId.ToString("D"));
        command.Parameters.AddWithValue("$name", session.Name);
        // A null HostRole, Era or Mode is written as an empty string, whereas a missing
        // participant writes NULL into every participant column.
        command.Parameters.AddWithValue("$role", session.HostRole ?? "");
        command.Parameters.AddWithValue("$era", session.Era ?? "");
        command.Parameters.AddWithValue("$mode", session.Mode ?? "");
        command.Parameters.AddWithValue("$status", session.Status);
        command.Parameters.AddWithValue("$created", LocalPackageSessions.Text(session.CreatedAtUtc));
        command.Parameters.AddWithValue("$updated", LocalPackageSessions.Text(session.UpdatedAtUtc));
        command.Parameters.AddWithValue("$completed", session.CompletedAtUtc is { } completed ? LocalPackageSessions.Text(completed) : DBNull.Value);
        command.Parameters.AddWithValue("$pid", (object?)participant?.Id ?? DBNull.Value);
        command.Parameters.AddWithValue("$pname", (object?)participant?.DisplayName ?? DBNull.Value);
        command.Parameters.AddWithValue("$ptype", (object?)participant?.Type ?? DBNull.Value);
        command.Parameters.AddWithValue("$plevel", (object?)participant?.AuthorityLevel ?? DBNull.Value);
        command.Parameters.AddWithValue("$pjoined", participant is null ? DBNull.Value : LocalPackageSessions.Text(participant.JoinedAtUtc));
        // Any affected-row count other than one throws instead of returning a generation.
        if (command.ExecuteNonQuery() != 1) throw new InvalidDataException("Local session row did not persist.");
    }
}
