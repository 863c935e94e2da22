/*
 * Produces an offline export of one organization's driver usage records. It opens the usage store,
 * reads the records it can send, seals them into a package for the air-gap recipient, and only
 * then marks them exported. Errors other than cancellation are noted and returned as a reason
 * code. Cancellation, including the 60-second timeout, reaches the caller as an exception.
 */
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
	/// <summary>The longest an offline export may take: reading, sealing and marking the records.</summary>
	private static readonly TimeSpan DriverUsageExportTimeout = TimeSpan.FromSeconds(60);

	internal async Task<DriverUsageExportResult> ExportDriverUsageAsync(
		DriverUsageExportRequest request, CancellationToken cancellationToken, AccountTransitionLease? lease = null)
	{
		// The timeout is linked with the caller's token, so the export stops at
		// DriverUsageExportTimeout even when the caller never cancels.
		using var timeout = new CancellationTokenSource(DriverUsageExportTimeout);
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
		var worker = linked.Token;
		try
		{
			var store = await OpenDriverUsageStoreAsync(worker).ConfigureAwait(false);
			if (store is null)
			{
				string? reason;
				// The recording reason is shared state, so it is read under driverUsageGate. A
				// null reason falls back to a generic code.
				lock (driverUsageGate)
					reason = driverUsageRecordingReason;
				return new(false, null, null, 0, 0, reason ?? "driver_usage_store_unavailable");
			}
			// Passing int.MaxValue as the count leaves the read effectively unbounded.
			var records = await store.ReadSendableAsync(request.OrganizationId, int.MaxValue, true,
				request.IncludeAlreadyExported, worker).ConfigureAwait(false);
			if (records.IsEmpty)
				return new(false, null, null, 0, 0, "driver_usage_nothing_to_export");
			var generated = DriverUsageRecorder.Truncate(driverUsageClock.GetUtcNow());
			var batch = DriverUsageBatch.Build(store, records, false);
			var package = DriverUsageAirgapPackage.Build(driverUsageAirgapRecipient,
				store.InstallId, store.PublicKey, request.OrganizationId, batch, generated);
			// The limit is 32 MiB. Returning here, before marking, leaves the records unexported
			// so they can be sent again.
			if (package.Length > 33_554_432)
				return new(false, null, null, 0, 0, "driver_usage_export_too_large");
			// The same generated timestamp goes into the package, the exported mark and the file
			// name.
			await store.MarkExportedAsync(records.Select(record => record.Sequence).ToList(), generated,
				worker).ConfigureAwait(false);
			// The result reports configuration and other records separately: for example, 10
			// records with 3 configuration records yield 3 and 7.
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
