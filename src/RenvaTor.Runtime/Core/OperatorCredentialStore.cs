/*
 * Opens a credential store for a directory and scope, then serializes every later read, commit and
 * disposal through one semaphore. OpenAsync loads the record bytes, reads the root key or creates
 * one, and decodes the envelope. It returns a working store, or a store fixed in the Unavailable
 * state with a reason string. CommitAsync checks that the file is still current and runs the
 * replay and receipt checks. Apply then computes the next snapshot, which is stamped with the next
 * generation, encoded, written, and only then adopted in memory. Any read or write failure after
 * opening goes through MarkUnavailable, which zeroes the key and drops the envelope for the rest
 * of the process.
 */
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The operator's stored cloud credential for one origin directory: one AES-GCM envelope
/// (<see cref="CredentialEnvelopeCodec"/>) written through <see cref="CredentialStoreFiles"/>,
/// under a root key from the platform key store. Every change is a
/// <see cref="CredentialStoreMutation"/> committed against the receipt the caller last read, so a
/// concurrent writer makes the commit fail; the same operation retried with the same expected
/// receipt and mutation is answered as a replay of the commit it already made. A store whose key
/// or record cannot be read answers Unavailable and never rewrites what is on disk.
/// </summary>
internal sealed class OperatorCredentialStore : IAsyncDisposable
{
    /// <summary>
    /// Written into every envelope this store commits.
    /// </summary>
    private const int EnvelopeVersion = 1;
    /// <summary>
    /// Serializes ReadAsync, CommitAsync and DisposeAsync, so key, envelope and unavailable are
    /// never observed mid-change.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CredentialStoreFiles files;
    private readonly string scope;
    private readonly Action<CredentialStoreCheckpoint>? checkpoint;
    private readonly Guid storeId;
    /// <summary>
    /// Owned by the store once the constructor runs; zeroed and nulled by MarkUnavailable or
    /// DisposeAsync, and null whenever the store is unavailable.
    /// </summary>
    private byte[]? key;
    /// <summary>
    /// The last envelope decoded or written; null for an empty store and after the store becomes
    /// unavailable.
    /// </summary>
    private CredentialEnvelope? envelope;
    /// <summary>
    /// The first failure reason; once set it is never cleared, so every later call answers
    /// Unavailable.
    /// </summary>
    private string? unavailable;
    private bool disposed;

    /// <summary>
    /// Only OpenAsync builds a store; an unavailable store is built with a null key and envelope.
    /// </summary>
    private OperatorCredentialStore(CredentialStoreFiles files, string scope, byte[]? key, CredentialEnvelope? envelope,
        string? unavailable, Action<CredentialStoreCheckpoint>? checkpoint)
    {
        this.files = files;
        this.scope = scope;
        this.key = key;
        this.envelope = envelope;
        this.unavailable = unavailable;
        this.checkpoint = checkpoint;
        // An empty store gets its id now; it is written with the first commit and read back from
        // the envelope from then on.
        storeId = envelope?.Snapshot.Receipt.StoreId ?? Guid.NewGuid();
    }

    /// <summary>
    /// Expected failures return an Unavailable store instead of throwing: an unreadable file, a
    /// failing key store, a missing or wrong-length key, or a record that does not decode.
    /// Cancellation and other exceptions reach the outer catch, which disposes the files and
    /// rethrows.
    /// </summary>
    internal static async Task<OperatorCredentialStore> OpenAsync(string directory, string scope,
        ICredentialRootKeyStore? keyStore = null, Action<CredentialStoreCheckpoint>? checkpoint = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        keyStore ??= new NativeCredentialRootKeyStore();
        // The file handle is handed to every store returned from here, including unavailable ones,
        // so their DisposeAsync releases it.
        var files = new CredentialStoreFiles(directory, scope);
        byte[]? record = null;
        byte[]? key = null;
        try
        {
            // A null result is treated below as a directory with no record.
            try { record = files.Load(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new(files, scope, null, null, "credential_record_unreadable", checkpoint);
            }

            CredentialRootKeyResult result;
            try
            {
                result = await keyStore.ReadAsync(files.KeyScope, cancellationToken).ConfigureAwait(false);
                // A key is created only for a store that holds no record: a record whose key is
                // gone stays unreadable rather than being replaced under a new key.
                if (result.Status == CredentialRootKeyStatus.Missing && record is null)
                {
                    result.Dispose();
                    // A 32-byte proposal; whatever CreateIfMissingAsync answers replaces the
                    // Missing result and is checked below like any read.
                    var proposal = RandomNumberGenerator.GetBytes(32);
                    try
                    {
                        result = await keyStore.CreateIfMissingAsync(files.KeyScope, proposal, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    finally { CryptographicOperations.ZeroMemory(proposal); }
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                return new(files, scope, null, null, "credential_root_key_store_failed", checkpoint);
            }

            using (result)
            {
                // For example, a Missing key while a record exists answers
                // credential_root_key_missing. An Available key of 16 bytes answers the result's
                // FailureReason, or credential_root_key_unavailable when that is null.
                if (result.Status != CredentialRootKeyStatus.Available || result.Key.Length != 32)
                {
                    return new(files, scope, null, null, result.Status == CredentialRootKeyStatus.Missing
                        ? "credential_root_key_missing" : result.FailureReason ?? "credential_root_key_unavailable", checkpoint);
                }

                // Copied so the store owns its own bytes once the result is disposed at the end of
                // this block.
                key = result.Key.ToArray();
            }

            CredentialEnvelope? stored = null;
            if (record is not null)
            {
                // Decode is given the scope too, and an InvalidDataException from it becomes
                // credential_record_unreadable. The copied key is zeroed first because no store
                // will own it.
                try { stored = CredentialEnvelopeCodec.Decode(record, key, scope); }
                catch (InvalidDataException)
                {
                    CryptographicOperations.ZeroMemory(key);
                    return new(files, scope, null, null, "credential_record_unreadable", checkpoint);
                }
            }

            var store = new OperatorCredentialStore(files, scope, key, stored, null, checkpoint);
            // Ownership has passed to the store, so clearing the local keeps the outer catch from
            // zeroing the store's key.
            key = null;
            return store;
        }
        catch
        {
            // Reached only by cancellation or an unexpected exception, so no store exists to own
            // the files or key.
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            files.Dispose();
            throw;
        }
        finally
        {
            // The raw record is zeroed on every path, including the early returns above.
            if (record is not null) CryptographicOperations.ZeroMemory(record);
        }
    }

    /// <summary>
    /// Answers the in-memory snapshot. If the file no longer matches what this store last read or
    /// wrote, the store is marked unavailable for good and an Unavailable snapshot is returned.
    /// </summary>
    internal async Task<CredentialStoreSnapshot> ReadAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked inside the gate so a disposal that ran first is always seen.
            ObjectDisposedException.ThrowIf(disposed, this);
            if (unavailable is null)
            {
                // The record on disk must still be the one this store last read or wrote.
                try { files.RequireCurrent(); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    MarkUnavailable("credential_record_changed");
                }
            }

            return Current();
        }
        finally { gate.Release(); }
    }

    internal async Task<CredentialStoreCommitResult> CommitAsync(CredentialStoreReceipt expected, Guid operationId,
        CredentialStoreMutation mutation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(mutation);
        // The operation id is what replay detection matches, so an empty id is refused outright.
        if (operationId == Guid.Empty) throw new ArgumentException("An operation id is required.", nameof(operationId));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // An unavailable store never writes; the stored reason is returned with the
            // Unavailable snapshot.
            if (unavailable is not null) return new(false, false, Current(), unavailable);
            try { files.RequireCurrent(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                MarkUnavailable("credential_record_changed");
                return new(false, false, Current(), unavailable);
            }

            var current = Current();
            // Computed before any check because it is needed both to detect a replay and to be
            // saved in the new envelope.
            var fingerprint = CredentialEnvelopeCodec.Fingerprint(mutation);
            // The last commit retried: same operation, same expected receipt, same mutation.
            if (envelope is { LastOperationId: { } last } && last == operationId && envelope.LastExpected == expected
                && envelope.LastFingerprint == fingerprint)
            {
                return new(true, true, current, null);
            }

            // For example, a store at generation 4 and a caller expecting generation 3 gets this
            // refusal plus the current snapshot, so it can re-read and retry.
            if (expected != current.Receipt) return new(false, false, current, "credential_store_receipt_stale");
            var next = Apply(current, operationId, mutation, out var refusal);
            if (next is null) return new(false, false, current, refusal);
            // The first commit on an empty store moves generation 0 to 1 and persists the store id
            // generated in the constructor. The checked arithmetic makes an overflow throw instead
            // of wrapping.
            next = next with { Receipt = new(storeId, checked(current.Receipt.Generation + 1)), FailureReason = null };
            // Saves the operation id, expected receipt and fingerprint that the replay check
            // compares on the next call.
            var written = new CredentialEnvelope(EnvelopeVersion, scope, next, operationId, expected, fingerprint);
            byte[]? bytes = null;
            try
            {
                // An InvalidDataException from encoding is reported as credential_record_invalid;
                // IO failures from the write are reported as credential_store_write_failed.
                bytes = CredentialEnvelopeCodec.Encode(written, key);
                files.Commit(bytes, checkpoint);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Whether the record was replaced is not known, so nothing more is written or read
                // from it in this process.
                MarkUnavailable(exception is InvalidDataException ? "credential_record_invalid" : "credential_store_write_failed");
                return new(false, false, Current(), unavailable);
            }
            finally
            {
                if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
            }

            // The in-memory state changes only after the write returned, so memory never runs
            // ahead of the file.
            envelope = written;
            return new(true, false, next, null);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The transition a mutation makes from the current snapshot, or null with the refusal when the
    /// snapshot is not in a state the mutation may follow.
    /// </summary>
    private static CredentialStoreSnapshot? Apply(CredentialStoreSnapshot current, Guid operationId,
        CredentialStoreMutation mutation, out string refusal)
    {
        // The default refusal for every rejection below that does not set its own.
        refusal = "credential_store_state_mismatch";
        var held = current.Credential;
        // When the mutation names a credential id and nothing is held, the null held id never
        // matches, so the mutation is refused.
        if (mutation.ExpectedCredentialId is { } expectedId && held?.CredentialId != expectedId)
        {
            refusal = "credential_store_credential_changed";
            return null;
        }

        // Begin mutations record this id; an explicit PendingOperationId takes precedence over the
        // commit's own id.
        var pending = mutation.PendingOperationId ?? operationId;
        // The state a finished or abandoned refresh or organization switch returns to. It is
        // LogoutPending if a logout began meanwhile, otherwise Active.
        var settled = current.LogoutOperationId is not null ? CredentialStoreDisposition.LogoutPending : CredentialStoreDisposition.Active;
        switch (mutation.Kind)
        {
            // Both produce a fresh Active snapshot with no pending refresh, logout or switch.
            // Reauthenticate also requires a held credential with the same user and API origin.
            case CredentialStoreMutationKind.Replace:
            case CredentialStoreMutationKind.Reauthenticate:
            {
                if (!Valid(mutation.Credential, ref refusal)) return null;
                var saved = mutation.Credential!;
                if (mutation.Kind == CredentialStoreMutationKind.Reauthenticate
                    && (held is null || held.UserId != saved.UserId || held.ApiBaseUri != saved.ApiBaseUri))
                    return null;
                // A held session other than the new one still has to be revoked remotely.
                var prior = held is not null && held.DeviceSessionId != saved.DeviceSessionId;
                return new(CredentialStoreDisposition.Active, current.Receipt, saved, null, null, null,
                    current.OutstandingPriorSessionRevocation || prior);
            }
            // Allowed from Active or LogoutPending with no refresh or switch under way. Active
            // becomes RefreshPending, while LogoutPending stays LogoutPending and records the
            // refresh id.
            case CredentialStoreMutationKind.BeginRefresh:
                if (held is null || current.RefreshOperationId is not null || current.OrganizationSwitchOperationId is not null
                    || current.Disposition is not (CredentialStoreDisposition.Active or CredentialStoreDisposition.LogoutPending))
                    return null;
                return current with
                {
                    Disposition = current.Disposition == CredentialStoreDisposition.Active
                        ? CredentialStoreDisposition.RefreshPending : CredentialStoreDisposition.LogoutPending,
                    RefreshOperationId = pending,
                };
            // PendingOperationId must equal the recorded refresh id, so a null id never completes
            // a refresh. The rotated credential must also keep the same binding.
            case CredentialStoreMutationKind.CompleteRefresh:
                if (held is null || current.RefreshOperationId is null || mutation.PendingOperationId != current.RefreshOperationId
                    || !Valid(mutation.Credential, ref refusal))
                    return null;
                if (!SameBinding(held, mutation.Credential!))
                {
                    refusal = "credential_store_binding_mismatch";
                    return null;
                }
                return current with { Disposition = settled, Credential = mutation.Credential, RefreshOperationId = null };
            // A null PendingOperationId abandons whichever refresh is pending; a non-null one must
            // match it.
            case CredentialStoreMutationKind.AbandonRefresh:
                if (current.RefreshOperationId is null
                    || mutation.PendingOperationId is { } abandoned && abandoned != current.RefreshOperationId)
                    return null;
                return current with { Disposition = settled, RefreshOperationId = null };
            // Allowed while a refresh or switch is pending. It overrides the disposition but keeps
            // their ids, so completing them later settles back to LogoutPending.
            case CredentialStoreMutationKind.BeginLogout:
                if (held is null || current.LogoutOperationId is not null) return null;
                return current with { Disposition = CredentialStoreDisposition.LogoutPending, LogoutOperationId = pending };
            // Clears the credential and every pending id, but keeps any outstanding prior-session
            // revocation.
            case CredentialStoreMutationKind.CompleteLogout:
                if (current.Disposition != CredentialStoreDisposition.LogoutPending
                    || mutation.PendingOperationId is { } logout && logout != current.LogoutOperationId)
                    return null;
                return new(CredentialStoreDisposition.SignedOut, current.Receipt, null, null, null, null,
                    current.OutstandingPriorSessionRevocation);
            case CredentialStoreMutationKind.ClearRejected:
                // The cloud refused the held credential: it is dropped and the operator is signed
                // out locally; there is no session left to revoke for it.
                if (held is null) return null;
                return new(CredentialStoreDisposition.SignedOut, current.Receipt, null, null, null, null,
                    current.OutstandingPriorSessionRevocation);
            // Only from Active, with a non-empty target that differs from the held organization.
            case CredentialStoreMutationKind.BeginOrganizationSwitch:
                if (held is null || current.Disposition != CredentialStoreDisposition.Active
                    || mutation.OrganizationId is not { } target || target == Guid.Empty || target == held.OrganizationId)
                    return null;
                return current with
                {
                    Disposition = CredentialStoreDisposition.OrganizationSwitchPending,
                    OrganizationSwitchOperationId = pending,
                    TargetOrganizationId = target,
                };
            // The new credential must belong to the target organization with the same user, device
            // and origin. A different device session leaves the old one owed a remote revocation.
            case CredentialStoreMutationKind.CompleteOrganizationSwitch:
            {
                if (held is null || current.OrganizationSwitchOperationId is null
                    || mutation.PendingOperationId != current.OrganizationSwitchOperationId || !Valid(mutation.Credential, ref refusal))
                    return null;
                var scoped = mutation.Credential!;
                if (scoped.OrganizationId != current.TargetOrganizationId || scoped.UserId != held.UserId
                    || scoped.DeviceId != held.DeviceId || scoped.ApiBaseUri != held.ApiBaseUri)
                {
                    refusal = "credential_store_binding_mismatch";
                    return null;
                }
                return current with
                {
                    Disposition = settled,
                    Credential = scoped,
                    OrganizationSwitchOperationId = null,
                    TargetOrganizationId = null,
                    OutstandingPriorSessionRevocation = current.OutstandingPriorSessionRevocation
                        || scoped.DeviceSessionId != held.DeviceSessionId,
                };
            }
            // Like AbandonRefresh, a null PendingOperationId rejects whichever switch is pending.
            case CredentialStoreMutationKind.RejectOrganizationSwitch:
                if (current.OrganizationSwitchOperationId is null
                    || mutation.PendingOperationId is { } rejected && rejected != current.OrganizationSwitchOperationId)
                    return null;
                return current with { Disposition = settled, OrganizationSwitchOperationId = null, TargetOrganizationId = null };
            // Has no precondition: it commits, and advances the generation, in any state, even
            // when the flag is already false.
            case CredentialStoreMutationKind.AcknowledgePriorSessionRevocation:
                return current with { OutstandingPriorSessionRevocation = false };
            // Reached by any kind value not handled above.
            default:
                refusal = "credential_store_mutation_invalid";
                return null;
        }
    }

    /// <summary>
    /// A null credential, or one the codec rejects, sets the credential_store_credential_invalid
    /// refusal.
    /// </summary>
    private static bool Valid(StoredOperatorCredential? credential, ref string refusal)
    {
        if (credential is not null && CredentialEnvelopeCodec.ValidCredential(credential)) return true;
        refusal = "credential_store_credential_invalid";
        return false;
    }

    /// <summary>A rotation keeps the origin, device, device session, user and organization.</summary>
    private static bool SameBinding(StoredOperatorCredential held, StoredOperatorCredential next)
        => held.ApiBaseUri == next.ApiBaseUri && held.DeviceId == next.DeviceId && held.DeviceSessionId == next.DeviceSessionId
           && held.UserId == next.UserId && held.OrganizationId == next.OrganizationId;

    /// <summary>
    /// An unavailable store has no receipt, so its snapshot carries null in that position. An empty
    /// store answers Absent at generation 0 under its new id, which is the receipt a first commit
    /// must present.
    /// </summary>
    private CredentialStoreSnapshot Current()
    {
        if (unavailable is not null)
            return new(CredentialStoreDisposition.Unavailable, null!, null, null, null, unavailable);
        return envelope?.Snapshot
            ?? new CredentialStoreSnapshot(CredentialStoreDisposition.Absent, new(storeId, 0), null, null, null, null);
    }

    /// <summary>
    /// Keeps the first reason only. Dropping the envelope and key means no later replay check,
    /// encode or write can run.
    /// </summary>
    private void MarkUnavailable(string reason)
    {
        unavailable ??= reason;
        envelope = null;
        if (key is not null)
        {
            CryptographicOperations.ZeroMemory(key);
            key = null;
        }
    }

    /// <summary>
    /// Waits for any in-flight read or commit to finish first; a second call returns without doing
    /// anything.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposed) return;
            disposed = true;
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            key = null;
            envelope = null;
            files.Dispose();
        }
        finally { gate.Release(); }
    }
}
