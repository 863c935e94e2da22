/*
 * Serializes all access to one organization's design and state databases kept under a private
 * root. Work enters by one of two doors. UseAsync runs up to 32 concurrent operations against the
 * current store, under a shared decoded-byte budget, and only while no change is pending.
 * ChangeAsync admits one exclusive change at a time: it waits for the uses already running to
 * drain, retires the runtime source admission unless the change is source-neutral, runs the work
 * and usually publishes a new snapshot through Publish. Every mutable field is read and written
 * under `gate`. DisposeAsync sets `stopping`, waits out pending work, then flushes and releases
 * the store and the root.
 */
using System.IO;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileOwner : IAsyncDisposable
{
    /// <summary>
    /// Cap on concurrent UseAsync operations. When 32 are running, the next call fails at once with
    /// organization_file_use_limit; it does not wait.
    /// </summary>
    internal const int MaximumUses = 32;

    /// <summary>
    /// Guards every mutable field below. It is held only for short synchronous sections, because C#
    /// does not allow an await inside a lock.
    /// </summary>
    private readonly object gate = new();
    private readonly RuntimeBoundaryTrace? diagnostic;
    private readonly long diagnosticOwner;
    private readonly WorkingImportRoot root;
    /// <summary>
    /// The open store. Publish is the only place that assigns it. It stays null until the first
    /// OpenAsync publishes, so RequireStore fails before then.
    /// </summary>
    private OrganizationFileStore? store;
    /// <summary>
    /// Number of running UseAsync operations. When it goes from 0 to 1, usesDrained is replaced by
    /// an uncompleted signal; when it goes from 1 to 0, that signal is completed.
    /// </summary>
    private int uses;
    /// <summary>
    /// Sum of the byte estimates of the uses running now. UseAsync admits a new use only while the
    /// total stays within 128 MiB.
    /// </summary>
    private long admittedBytes;
    /// <summary>
    /// Task of the one pending change, or null. While it is set, UseAsync and ChangeAsync refuse
    /// new work with organization_files_changing.
    /// </summary>
    private Task? change;
    /// <summary>
    /// Failure of the first write use that ended while a change was waiting on it. The waiting
    /// change then fails with organization_predecessor_write_failed instead of running on top of
    /// that failure.
    /// </summary>
    private Exception? predecessorWriteFailure;
    /// <summary>
    /// Kept once created, so repeated DisposeAsync calls share one shutdown task.
    /// </summary>
    private Task? disposal;
    private bool stopping;
    /// <summary>
    /// Starts with no mount id, so RequireStore rejects every mount until a store is published.
    /// </summary>
    private OrganizationFileSnapshot snapshot = new(null, null, null, 0, [], false, false, null);
    /// <summary>
    /// Starts completed, so a change admitted while no uses are running proceeds at once.
    /// </summary>
    private TaskCompletionSource usesDrained = CompletedSignal();
    /// <summary>
    /// Binding most recently minted by ReadRuntimeLayoutAsync that still matches the selected
    /// snapshot. It is cleared by ReconcileSourceIdentity when a publish no longer matches it.
    /// </summary>
    private RuntimeSourceBinding? currentSourceIdentity;
    private RuntimeSourceAdmission? sourceAdmission;
    /// <summary>
    /// A fresh value for each owner instance, stamped into every binding. A binding minted by
    /// another instance never passes BindingMatchesCapture.
    /// </summary>
    private readonly Guid sourceOwnerEpoch = Guid.NewGuid();

    internal OrganizationFileOwner(string privateRoot, RuntimeBoundaryTrace? diagnostic = null)
    {
        // Falls back to the ambient trace. diagnosticOwner is 0 when there is no trace at all.
        this.diagnostic = diagnostic ?? RuntimeBoundaryTrace.Current;
        diagnosticOwner = this.diagnostic?.NewOwner() ?? 0;
        root = new WorkingImportRoot(privateRoot);
    }

    /// <summary>
    /// The stored snapshot always holds false for both flags. This getter overlays the live change
    /// and stopping state, read under the gate.
    /// </summary>
    internal OrganizationFileSnapshot Snapshot { get { lock (gate) { return snapshot with { IsChanging = change is not null, IsStopping = stopping }; } } }

    internal Task<OrganizationFileSnapshot> OpenAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("organization_identity_invalid");
        }
        // Opening runs as a change, so it waits for in-flight uses to finish and retires any
        // source admission before it touches the stores.
        return ChangeAsync(async () =>
        {
            using RuntimeBoundaryTrace.RuntimeBoundarySpan boundary = RuntimeBoundaryTrace.Measure(
                diagnostic, diagnosticOwner, RuntimeBoundaryKind.FileOwnerOpen, 0, -1);
            root.Verify();
            // Reopening the organization that is already open reuses the current store. It re-runs
            // stop-plan migration and republishes with the same mount id and the same selected
            // layout.
            if (snapshot.OrganizationId == organizationId)
            {
                OrganizationDesignCatalog current = store!.ReadLayouts();
                await MigrateStopPlansAsync(store!, current.Layouts).ConfigureAwait(false);
                return Publish(store!, snapshot.MountId!.Value, current, snapshot.SelectedLayoutId);
            }
            // The folder name is the organization id in "N" format: 32 hex digits, no hyphens.
            string path = Path.Combine(root.Path, organizationId.ToString("N"));
            if (!Directory.Exists(path) || !File.Exists(Path.Combine(path, "organization.design.db")) || !File.Exists(Path.Combine(path, "organization.state.db")))
            {
                throw new IOException("organization_files_not_found");
            }
            // Holds the new store until PublishReplacementAsync takes ownership. After hand-off it
            // is nulled, so the finally block disposes the candidate only when a step before
            // publication throws.
            OrganizationFileStore? candidate = null;
            try
            {
                candidate = OrganizationFileStore.Open(path, organizationId, diagnostic);
                OrganizationDesignCatalog catalog = candidate.ReadLayouts();
                await MigrateStopPlansAsync(candidate, catalog.Layouts).ConfigureAwait(false);
                // The outgoing store is flushed before the swap. PublishReplacementAsync then
                // disposes it.
                if (store is not null)
                {
                    await store.FlushAsync().ConfigureAwait(false);
                }
                root.Verify();
                // The replacement gets a fresh mount id. Callers still holding the old mount id
                // fail RequireStore with organization_mount_changed.
                OrganizationFileSnapshot published = await PublishReplacementAsync(candidate, catalog).ConfigureAwait(false);
                candidate = null;
                return published;
            }
            finally
            {
                if (candidate is not null)
                {
                    await candidate.DisposeAsync().ConfigureAwait(false);
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Changes the selected layout. It runs as a non-neutral change, so the runtime source
    /// admission is retired and then reissued against the new selection.
    /// </summary>
    internal Task<OrganizationFileSnapshot> SelectLayoutAsync(Guid expectedMount, Guid layoutId, CancellationToken cancellationToken = default)
    {
        return ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expectedMount);
            OrganizationDesignCatalog catalog = current.ReadLayouts();
            if (!catalog.Layouts.Any(row => row.LayoutId == layoutId))
            {
                throw new InvalidDataException("organization_layout_not_found");
            }
            // The state read is discarded. It exists so that an unreadable state for the layout
            // throws before the new selection is published.
            _ = current.ReadState(layoutId, null);
            await current.FlushAsync().ConfigureAwait(false);
            return Publish(current, expectedMount, catalog, layoutId);
        }, cancellationToken);
    }

    internal Task<OrganizationFileSnapshot> SaveLayoutsAsync(
        Guid expectedMount,
        IReadOnlyList<OrganizationLayoutDesign> layouts,
        long expectedCatalogRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layouts);
        // Accepts between 1 and 4096 layouts. An empty list is refused as well.
        if (layouts.Count is < 1 or > 4096)
        {
            throw new InvalidDataException("organization_layout_limit");
        }
        // Snapshot graph objects before crossing the queue; the owner that
        // later consumes them is the only admitted mutator.
        ImmutableArray<OrganizationLayoutDesign> captured = [.. layouts];
        OrganizationFileStore active;
        // Checks the mount before queueing so a stale caller fails fast. The check is repeated
        // inside the change, because the mount can be replaced while the change waits for uses to
        // drain.
        lock (gate)
        {
            RequireRunning();
            active = RequireStore(expectedMount);
        }
        // Adds up the value ValidateDesign returns for each captured layout and refuses the batch
        // when the total exceeds 128 MiB. This runs outside the gate, before the change is
        // admitted.
        if (captured.Sum(active.ValidateDesign) > 128L * 1024 * 1024)
        {
            throw new InvalidDataException("organization_catalog_size_limit");
        }
        return ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expectedMount);
            await current.SaveLayoutsAsync(captured, expectedCatalogRevision).ConfigureAwait(false);
            // Keeps whatever layout was selected before the save.
            return Publish(current, expectedMount, current.ReadLayouts(), snapshot.SelectedLayoutId);
        }, cancellationToken);
    }

    /// <summary>
    /// A plain read use with no byte estimate. It returns the layout design, its state and its
    /// latest imported state, all taken from the same store.
    /// </summary>
    internal Task<OrganizationLayoutCapture> ReadLayoutAsync(Guid expectedMount, Guid layoutId, CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current => Task.FromResult(new OrganizationLayoutCapture(expectedMount, current.ReadLayout(layoutId), current.ReadState(layoutId), current.ReadLatestImportedState(layoutId))), cancellationToken);

    internal Task<OrganizationRuntimeLayoutCapture> ReadRuntimeLayoutAsync(
        Guid expectedMount,
        Guid layoutId,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current =>
        {
            (OrganizationDesignCatalog catalog, NativeLocomotiveSpeedLibrarySnapshot profiles) =
                current.ReadDesignWithSpeedProfiles();
            // Design and speed profiles come from one store call. The layout is looked up in that
            // returned catalog.
            OrganizationLayoutDesign layout = catalog.Layouts.FirstOrDefault(row => row.LayoutId == layoutId)
                ?? throw new InvalidDataException("organization_layout_not_found");
            LayoutRuntimeDefinition definition = OrganizationRuntimeDefinitionReader
                .Read(layout, current.OrganizationId, layoutId) with
            { NativeSpeedProfiles = profiles.Libraries };
            // Stop geometry is re-read together with the layout's measurement uploads, but only
            // when the definition reader produced any geometry.
            if (definition.BlockStopGeometry is not null)
            {
                definition = definition with
                {
                    BlockStopGeometry = OrganizationBlockStopGeometry.Read(
                        layout, current.ReadMeasurementUploads(layoutId))
                };
            }
            OrganizationRuntimeLayoutCapture capture = new(expectedMount, current.OrganizationId, layout.DefinitionRevision,
                definition, current.ReadState(layoutId), current.ReadLatestImportedState(layoutId))
            {
                NpcCrew = current.ReadNpcCrew(expectedMount, catalog.Revision, layout),
                Rulebooks = current.ReadRulebooks(expectedMount, catalog.Revision, layout),
                Accumulators = current.ReadAccumulatorStates(layoutId, definition.Accumulators)
            };
            // The binding is always attached to the returned capture. It becomes
            // currentSourceIdentity only if, once this read has finished, no change has been
            // queued, the owner is not stopping and the mount is still the same; otherwise
            // CaptureRuntimeSourceTenure will not admit it.
            RuntimeSourceBinding binding = MintBinding(capture, catalog.Revision);
            lock (gate)
            {
                if (!stopping && change is null && store is not null && snapshot.MountId == expectedMount)
                {
                    RememberSource(binding);
                }
            }
            return Task.FromResult(capture with { SourceBinding = binding });
        }, cancellationToken);

    internal Task<long> SaveStateAsync(
        Guid expectedMount,
        OrganizationStateCheckpoint checkpoint,
        long expectedStateRevision,
        OrganizationCloudSaveRequest? cloudSave = null,
        CancellationToken cancellationToken = default,
        NativeAccumulatorStateCommit? accumulators = null)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        // When final-session statistics are present, the checkpoint is rebuilt around a `with { }`
        // copy of the statistics record. The queued work therefore holds its own statistics
        // instance, not the caller's.
        if (checkpoint.FinalSession?.Statistics is { } statistics)
        {
            checkpoint = checkpoint with
            {
                FinalSession = checkpoint.FinalSession with
                {
                    Statistics = statistics with { }
                }
            };
        }
        OrganizationStateCheckpoint captured = checkpoint;
        NativeAccumulatorStateCommit capturedAccumulators = accumulators ?? NativeAccumulatorStateCommit.Empty;
        // The byte estimate is computed before admission. UseAsync uses it to refuse the write
        // when the shared 128 MiB budget is full.
        long inputBytes = OrganizationFileStore.StateInputBytes(
            captured, cloudSave, capturedAccumulators);
        // The store write receives a default token. Once the write is admitted, the caller's token
        // only abandons the wait (through WaitAsync) and does not stop the write. isWrite makes a
        // failure fail any change waiting behind it.
        return UseAsync(expectedMount,
            current => current.SaveStateAsync(captured, expectedStateRevision, cloudSave, cancellationToken:
                default, accumulators: capturedAccumulators), cancellationToken,
            inputBytes, true);
    }

    /// <summary>
    /// Asks the store for at most 8 pending cloud saves.
    /// </summary>
    internal Task<ImmutableArray<OrganizationPendingCloudSave>> ReadPendingSavesAsync(
        Guid expectedMount, CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current => Task.FromResult(current.ReadPendingSaves(8)), cancellationToken);

    /// <summary>
    /// A source-neutral change. It waits for uses, flushes and returns the current snapshot,
    /// leaving the source admission untouched.
    /// </summary>
    internal Task FlushAsync(Guid expectedMount, CancellationToken cancellationToken = default)
        => ChangeAsync(async () => { await RequireStore(expectedMount).FlushAsync().ConfigureAwait(false); return snapshot; }, cancellationToken, true);

    internal async Task<NativeLocomotiveSpeedWriteResult> SaveLocomotiveBrakingObservationAsync(
        Guid expectedMount,
        NativeLocomotiveBrakingObservation observation,
        long expectedCatalogRevision,
        long expectedLibraryRevision,
        Guid operatorId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // Observation, operator and mount are checked before queueing. The organization, catalog
        // revision and binding can only be checked against the store inside the change.
        observation.Validate();
        if (operatorId == Guid.Empty || operatorId != observation.OperatorId)
        {
            throw new InvalidDataException("native_speed_profile_operator_invalid");
        }
        if (expectedMount != observation.Scope.MountId)
        {
            throw new InvalidDataException("organization_mount_changed");
        }
        NativeLocomotiveSpeedWriteResult? result = null;
        await ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expectedMount);
            if (current.OrganizationId != observation.Scope.OrganizationId)
            {
                throw new InvalidDataException("organization_scope_mismatch");
            }
            (OrganizationDesignCatalog catalog, NativeLocomotiveSpeedLibrarySnapshot profiles) =
                current.ReadDesignWithSpeedProfiles();
            // A negative expected revision never matches. Otherwise the catalog revision must
            // equal the one the caller saw.
            if (expectedCatalogRevision < 0 || catalog.Revision != expectedCatalogRevision)
            {
                throw new InvalidDataException("organization_catalog_revision_conflict");
            }
            OrganizationLocomotiveSpeedInventory inventory = OrganizationLocomotiveSpeedInventoryReader
                .Build(expectedMount, current.OrganizationId, catalog, profiles.Libraries);
            Guid locomotiveId = observation.OriginalBinding.LocomotiveId;
            OrganizationLocomotiveSpeedSource source = inventory.Sources
                .FirstOrDefault(row => row.LocomotiveId == locomotiveId)
                ?? throw new InvalidDataException("native_speed_profile_source_missing");
            if (source.UnavailableReason is not null || source.Binding is null)
            {
                throw new InvalidDataException(source.UnavailableReason
                                               ?? "native_speed_profile_source_unavailable");
            }
            // The observation must have been taken against the same source binding the inventory
            // reports now for this locomotive.
            if (!observation.OriginalBinding.Matches(source.Binding))
            {
                throw new InvalidDataException("native_speed_profile_binding_mismatch");
            }
            await current.SaveLocomotiveBrakingObservationAsync(
                locomotiveId, observation, expectedCatalogRevision, expectedLibraryRevision,
                cancellationToken)
                .ConfigureAwait(false);
            (long libraryRevision, NativeLocomotiveSpeedLibrary committed) =
                current.ReadLocomotiveSpeedLibrary(locomotiveId);
            // The write result is passed out through a captured local, because ChangeAsync can
            // only return a snapshot.
            result = new NativeLocomotiveSpeedWriteResult(libraryRevision, committed);
            return Publish(current, expectedMount, current.ReadLayouts(), snapshot.SelectedLayoutId);
        }, cancellationToken).ConfigureAwait(false);
        // Not null here: ChangeAsync rethrows any failure, and on success the work assigned
        // result.
        return result!;
    }

    /// <summary>
    /// Admits a shared operation. Under the gate it checks for a running owner, no pending change,
    /// a matching mount, a free use slot and byte budget, and then counts itself in. The work runs
    /// on the thread pool, and on every exit the finally block under the gate gives back the slot
    /// and the bytes.
    /// </summary>
    private Task<T> UseAsync<T>(Guid expectedMount, Func<OrganizationFileStore, Task<T>> work, CancellationToken token, long bytes = 0, bool isWrite = false)
    {
        token.ThrowIfCancellationRequested();
        OrganizationFileStore current;
        lock (gate)
        {
            RequireRunning();
            if (change is not null)
            {
                throw new InvalidOperationException("organization_files_changing");
            }
            current = RequireStore(expectedMount);
            // The budget test avoids overflow by subtracting instead of adding. Example: with 100
            // MiB admitted, a 30 MiB request fails because 100 > 128 − 30 = 98; with 90 MiB
            // admitted, the same request passes.
            if (uses == MaximumUses || bytes > 128L * 1024 * 1024 || admittedBytes > 128L * 1024 * 1024 - bytes)
            {
                throw new InvalidOperationException("organization_file_use_limit");
            }
            // The comparison uses the value before the increment, so only the first concurrent use
            // installs a fresh, uncompleted drain signal.
            if (uses++ == 0)
            {
                usesDrained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            // Admit decoded-byte pressure with the request, not after its blocking query.
            admittedBytes += bytes;
        }
        Task<T> operation = Task.Run(async () =>
        {
            Exception? failed = null;
            try
            {
                // The private root is verified again at the start of every use, on the worker
                // thread.
                root.Verify();
                return await work(current).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                failed = error;
                throw;
            }
            finally
            {
                lock (gate)
                {
                    // A change that is already queued waits for this use. If this was a write and
                    // it failed, the first such failure is recorded so the change fails and does
                    // not proceed.
                    if (isWrite && failed is not null && change is not null && predecessorWriteFailure is null)
                    {
                        predecessorWriteFailure = failed;
                    }
                    admittedBytes -= bytes;
                    if (--uses == 0)
                    {
                        usesDrained.TrySetResult();
                    }
                }
            }
        });
        // Keeps an exception observed even if the caller stops waiting.
        Observe(operation);
        // Cancellation stops only the caller's wait. The operation keeps running and its finally
        // block still releases the slot and the bytes.
        return operation.WaitAsync(token);
    }

    /// <summary>
    /// Admits an exclusive change. Under the gate it claims `change`, takes the current usesDrained
    /// task and retires the source admission. A worker then waits for drain, rechecks state, runs
    /// the work, and on any outcome clears `change` and reissues admission before completing the
    /// caller's task.
    /// </summary>
    private Task<OrganizationFileSnapshot> ChangeAsync(Func<Task<OrganizationFileSnapshot>> work, CancellationToken token, bool sourceNeutral = false)
    {
        token.ThrowIfCancellationRequested();
        Task priorUses;
        HardwareWriteDrain? sourceDrain = null;
        var completion = new TaskCompletionSource<OrganizationFileSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            RequireRunning();
            if (change is not null)
            {
                throw new InvalidOperationException("organization_files_changing");
            }
            // New uses are refused once `change` is set, so this captured task completes when the
            // uses admitted before this change have finished.
            priorUses = usesDrained.Task;
            // Only write failures from uses that end after this change was admitted count against
            // it.
            predecessorWriteFailure = null;
            change = completion.Task;
            // Changes that are not source-neutral supersede the source before they drain.
            if (!sourceNeutral)
            {
                // Retiring returns a drain for outstanding hardware writes. The change waits for
                // it after uses drain and before the work runs.
                sourceDrain = RetireSourceAdmission();
            }
        }
        Observe(completion.Task);
        _ = Task.Run(async () =>
        {
            OrganizationFileSnapshot? result = null;
            Exception? failure = null;
            try
            {
                using (RuntimeBoundaryTrace.RuntimeBoundarySpan boundary = RuntimeBoundaryTrace.Measure(
                    diagnostic, diagnosticOwner, RuntimeBoundaryKind.FileOwnerAdmission, 0, -1))
                {
                    // Pending use is an owner fact, never a wall-clock timeout.
                    await priorUses.ConfigureAwait(false);
                    boundary.Acquired();
                }
                if (sourceDrain is not null)
                {
                    await sourceDrain.Completion.ConfigureAwait(false);
                }
                // Disposal may have started, or a preceding write use may have failed, while the
                // change waited; either aborts the change before the work runs.
                lock (gate)
                {
                    RequireRunning();
                    if (predecessorWriteFailure is { } writeFailure)
                    {
                        throw new IOException("organization_predecessor_write_failed", writeFailure);
                    }
                }
                root.Verify();
                result = await work().ConfigureAwait(false);
            }
            catch (Exception error) { failure = error; }
            // Runs whether the work succeeded or failed. `change` is cleared and the fresh
            // admission issued before the completion is signalled, so the awaiting caller sees the
            // new admission.
            lock (gate)
            {
                change = null;
                predecessorWriteFailure = null;
                if (!sourceNeutral && !stopping)
                {
                    IssueFreshSourceAdmission();
                }
                if (failure is not null)
                {
                    completion.TrySetException(failure);
                }
                else
                {
                    completion.TrySetResult(result!);
                }
            }
        });
        // As with uses, the caller's token only abandons the wait; the change runs to completion.
        return completion.Task.WaitAsync(token);
    }

    /// <summary>
    /// Builds the layout summary rows outside the gate. The snapshot and store are then swapped
    /// together under it, and the remembered source identity is dropped if it no longer matches the
    /// new snapshot.
    /// </summary>
    private OrganizationFileSnapshot Publish(OrganizationFileStore next, Guid mount, OrganizationDesignCatalog catalog, Guid? selectedLayout)
    {
        ImmutableArray<OrganizationLayoutSummary> rows = [.. catalog.Layouts.Select(row =>
            new OrganizationLayoutSummary(row.LayoutId, row.Name, row.DefinitionRevision)
            {
                OperatingStyle = LayoutOperatingStyleReader.Read(row.Definition.AsSpan()),
                SimulationOnly = LayoutSimulationOnlyReader.Read(row.Definition.AsSpan())
            })];
        lock (gate)
        {
            // Once disposal has begun, a publish throws and the previous snapshot stays.
            RequireRunning();
            snapshot = new OrganizationFileSnapshot(mount, catalog.OrganizationId, selectedLayout, catalog.Revision, rows, false, false, null);
            store = next;
            ReconcileSourceIdentity();
            return snapshot;
        }
    }

    /// <summary>
    /// Publishes the candidate under a new mount id with no selected layout, then disposes the
    /// previous store. A failed release does not undo the switch; it only sets a warning on the
    /// snapshot.
    /// </summary>
    private async Task<OrganizationFileSnapshot> PublishReplacementAsync(OrganizationFileStore candidate, OrganizationDesignCatalog catalog)
    {
        OrganizationFileStore? previous = store;
        OrganizationFileSnapshot committed = Publish(candidate, Guid.NewGuid(), catalog, null);
        if (previous is not null)
        {
            try
            {
                await previous.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                lock (gate) { snapshot = snapshot with { Warning = "organization_previous_release_failed" }; committed = snapshot; }
            }
        }
        return committed;
    }

    private OrganizationFileStore RequireStore(Guid expectedMount)
    {
        // Guid.Empty never matches. Callers use this both under the gate and from inside change
        // work.
        if (store is null || expectedMount == Guid.Empty || snapshot.MountId != expectedMount)
        {
            throw new InvalidOperationException("organization_mount_changed");
        }
        return store;
    }

    private void RequireRunning() => ObjectDisposedException.ThrowIf(stopping, this);

    /// <summary>
    /// Idempotent. The first call sets `stopping`, so RequireRunning refuses all new work. Shutdown
    /// waits for the pending change (its failure is ignored), the uses, and the source drain. It
    /// then flushes and disposes whichever store is current at that point, and finally disposes the
    /// root even if store cleanup throws.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Task pendingChange;
        Task pendingUses;
        HardwareWriteDrain? sourceDrain;
        lock (gate)
        {
            if (disposal is not null)
            {
                return new ValueTask(disposal);
            }
            stopping = true;
            pendingChange = change ?? Task.CompletedTask;
            pendingUses = usesDrained.Task;
            sourceDrain = RetireSourceAdmission();
            disposal = Task.Run(async () =>
            {
                try
                {
                    try { await pendingChange.ConfigureAwait(false); } catch { }
                    await pendingUses.ConfigureAwait(false);
                    if (sourceDrain is not null)
                    {
                        await sourceDrain.Completion.ConfigureAwait(false);
                    }
                    if (store is not null)
                    {
                        // The store is disposed even when the flush throws; the flush failure
                        // still faults the disposal task.
                        try { await store.FlushAsync().ConfigureAwait(false); }
                        finally { await store.DisposeAsync().ConfigureAwait(false); }
                    }
                }
                finally { root.Dispose(); }
            });
            return new ValueTask(disposal);
        }
    }

    /// <summary>
    /// A completed signal, so usesDrained has a finished task before any use has run.
    /// </summary>
    private static TaskCompletionSource CompletedSignal()
    {
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.SetResult();
        return signal;
    }

    /// <summary>
    /// Reads the exception of each faulted task. A failure nobody awaits, for example after
    /// WaitAsync was abandoned, is still observed.
    /// </summary>
    private static void Observe(Task operation) => _ = operation.ContinueWith(
        task => _ = task.Exception,
        CancellationToken.None,
        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);
}
