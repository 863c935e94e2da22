using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading.Channels;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.DriverUsage;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
	private async Task ReturnDriverUsageAccountAsync(AccountTransitionLease? lease, CancellationToken worker)
	{
		var completion = lease?.Completion;
		try
		{
			var store = await OpenDriverUsageStoreAsync(worker).ConfigureAwait(false);
			if (store is not null)
			{
				var sequences = new List<long>();
				// Marks every sequence from 1 up to the lease's sequence; with no lease the loop
				// adds nothing and only the floor value is marked.
				for (var sequence = 1L; sequence <= (lease?.Sequence ?? 0); sequence++)
					sequences.Add(sequence);
				sequences.Add(_driverUsageAccountSequenceFloor);
				await store.MarkExportedAsync(sequences,
					DriverUsageRecorder.Truncate(driverUsageClock.GetUtcNow()), worker).ConfigureAwait(false);
			}
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			NoteDriverUsageFailure("driver_usage_return_mark_failed", exception);
		}
		finally
		{
			// Runs in finally so anyone awaiting the lease completion is released even when the
			// store is missing, marking fails or the work is cancelled.
			completion?.TrySetResult();
		}
	}

	internal async Task<DriverUsageExportResult> ExportDriverUsageAsync(
		DriverUsageExportRequest request, CancellationToken cancellationToken, AccountTransitionLease? lease = null)
	{
		// The timeout is linked with the caller's token, so the export stops at
		// DriverUsageRuntimePolicy.AbortTimeout even when the caller never cancels.
		using var timeout = new CancellationTokenSource(DriverUsageRuntimePolicy.AbortTimeout);
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
		var worker = linked.Token;
		try
		{
			var store = await OpenDriverUsageStoreAsync(worker).ConfigureAwait(false);
			if (store is null)
			{
				string? reason;
				lock (driverUsageGate)
					reason = driverUsageRecordingReason;
				// Reports the recording reason, read under driverUsageGate, and falls back to a
				// generic code only when no reason has been set.
				return new(false, null, null, 0, 0, reason ?? "driver_usage_store_unavailable");
			}
			var records = await store.ReadSendableAsync(request.OrganizationId, int.MaxValue, true,
				request.IncludeAlreadyExported, worker).ConfigureAwait(false);
			if (records.IsEmpty)
				return new(false, null, null, 0, 0, "driver_usage_nothing_to_export");
			var generated = DriverUsageRecorder.Truncate(driverUsageClock.GetUtcNow());
			var batch = DriverUsageBatch.Build(store, records, false);
			var package = DriverUsageAirgapPackage.Build(driverUsageAirgapRecipient,
				store.InstallId, store.PublicKey, request.OrganizationId, batch, generated);
			// 33_554_432 bytes is 32 MiB (32 * 1024 * 1024); an oversized package is refused
			// before any record is marked, so a failed export leaves nothing flagged as exported.
			if (package.Length > 33_554_432)
				return new(false, null, null, 0, 0, "driver_usage_export_too_large");
			// Records are marked only after the package has been built and passed the size check,
			// using the same generated timestamp that goes into the file name, so the mark and the
			// package agree.
			await store.MarkExportedAsync(records.Select(record => record.Sequence).ToList(), generated,
				worker).ConfigureAwait(false);
			// Configuration records are counted separately; the remaining records are returned as
			// the second count.
			var configuration = records.Count(record => record.IsConfiguration);
			RuntimeTrace.Write($"driver usage export of {records.Length} records for organization {request.OrganizationId:D}");
			return new(true, DriverUsageAirgapPackage.FileName(store.InstallId, request.OrganizationId, generated),
				Convert.ToBase64String(package), configuration, records.Length - configuration, null);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			NoteDriverUsageFailure("driver_usage_export_failed", exception);
			return new(false, null, null, 0, 0, "driver_usage_export_failed");
		}
	}
}
