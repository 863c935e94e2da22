using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading.Channels;
using RenvaTor.Runtime.Actions;
using RenvaTor.Runtime.Configuration;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Batches;
using RenvaTor.Runtime.Core.DriverUsage;
using RenvaTor.Runtime.Core.DriverUsage.PickerService;
using RenvaTor.Runtime.Core.Indexing;
using RenvaTor.Runtime.Core.Locomotives;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Core.Organizations.Migrations;
using RenvaTor.Runtime.Distribution.Digests;
using RenvaTor.Runtime.Diagnostics;
using RenvaTor.Runtime.Localization;
using RenvaTor.Runtime.Servers.Routing;
using RenvaTor.Runtime.Servers.Indexers;
using RenvaTor.Runtime.Smartlink;
using RenvaTor.Runtime.Catalog.Updating;
using RenvaTor.Runtime.Core.Environments.Updating;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
	private sealed record BrakingCaptureOutput(string FileName, string? LastError);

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

	private async Task<DriverUsageExportResult> ExportDriverUsageAsync(
		DriverUsageExportRequest request, CancellationToken cancellationToken, AccountTransitionLease? lease)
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
			var package = DriverUsageAirgapPackage.Build(_driverUsageAirgapRecipient,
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

	private async Task<string> BeginBrakingCaptureAsync(
		BeginBrakingCaptureRequest request,
		OperatorAccountOwner owner,
		CancellationToken token)
	{
		var entry = owner.BrakingCapture;
		if (entry is null)
			return Json(new BeginBrakingCaptureResponse(false, false, "native evidence account owner is unavailable"));
		return await RunBrakingCaptureAsync(request.AccountToken, request.OrganizationId, request.MountId,
			true, true,
			(currentAccount, actor, files, output) =>
			{
				var state = entry.BeginOrReuse(files, request.ConfirmedOperatorId, actor,
					output.FileName, output.LastError, token);
				return Task.FromResult(Json(new BeginBrakingCaptureResponse(true,
					state.Legitimacy != NativeBrakingCaptureLegitimacy.None, null)));
			},
			token).ConfigureAwait(false);
	}

	private async Task<string> MarkBrakingCaptureReadinessAsync(
		MarkBrakingCaptureRequest request,
		OperatorAccountOwner owner,
		CancellationToken token)
	{
		var entry = owner.BrakingCapture;
		if (entry is null)
		{
			return Json(new MarkBrakingCaptureResponse(false,
				NativeBrakingCaptureLegitimacy.None.ToString(), "native evidence account owner is unavailable"));
		}
		return await RunBrakingCaptureAsync(request.AccountToken, request.OrganizationId, request.MountId,
			true, true,
			(currentAccount, actor, files, output) =>
			{
				var state = entry.MarkReady(files, request.ReadyToTakeRunningReading, actor,
					output.FileName, output.LastError, token);
				return Task.FromResult(Json(new MarkBrakingCaptureResponse(true,
					state.Legitimacy.ToString(), null)));
			},
			token).ConfigureAwait(false);
	}

	private async Task<string> RunBrakingCaptureAsync(
		string accountToken,
		Guid organizationId,
		Guid mountId,
		bool holdHardware,
		bool requireIdleFiles,
		Func<UserAccountSnapshot, Guid, OrganizationFileOwner, BrakingCaptureOutput, Task<string>> work,
		CancellationToken token)
	{
		return await AccountHandlerAsync(async currentAccount =>
		{
			if (organizationId == Guid.Empty)
				return Json(new BeginBrakingCaptureResponse(false, false, "choose an organization first"));
			if (EffectiveConnection(currentAccount, organizationId) != OrganizationConnectionState.Connected)
				return Json(new BeginBrakingCaptureResponse(false, false, "the organization is not connected"));
			if (!TryResolveCatalogBinding(organizationId, mountId, out var binding, out var reason) || binding?.IsMounted != true)
				return Json(new BeginBrakingCaptureResponse(false, false, "keep this organization's catalog online"));
			// An account without an operator id cannot be recorded as the actor of a capture, so
			// this throws rather than returning a response.
			var actor = currentAccount.OperatorId
				?? throw new InvalidOperationException("device-only account cannot write native evidence");
			var output = DiagnosticsOutputPath(binding.Model);
			using var guard = holdHardware
				? await binding.Files.BeginHardwareLocomotiveSpeedWorkAsync(token).ConfigureAwait(false)
				: null;
			if (holdHardware && guard is null)
				return Json(new BeginBrakingCaptureResponse(false, false, "native hardware work is already running"));
			// The connection and binding are checked again after the hardware guard is awaited,
			// because the catalog may have been unmounted, swapped for different files or become
			// busy while waiting. ReferenceEquals makes sure the work runs on the same files the
			// guard was taken for.
			if (EffectiveConnection(currentAccount, organizationId) != OrganizationConnectionState.Connected
				|| !TryResolveCatalogBinding(organizationId, mountId, out var current, out reason)
				|| current?.IsMounted != true
				|| !ReferenceEquals(current.Files, binding.Files)
				|| (requireIdleFiles && current.Files.HasBackgroundActivity))
			{
				// The guard is told the claim failed before it is disposed, so a refused attempt
				// is distinguished from completed work.
				guard?.PrecedeClaimFailure();
				return Json(new BeginBrakingCaptureResponse(false, false,
					requireIdleFiles
						? "organization files must be idle before native capture can resume"
						: "keep this organization's catalog online"));
			}
			// The output semaphore serialises access to the diagnostics output, so its file name
			// and last error are read and used by one capture at a time.
			await output.SemaphoreSlim.WaitAsync(token).ConfigureAwait(false);
			try
			{
				var response = await work(currentAccount, actor, current.Files, new(output.FileName, output.LastError))
					.ConfigureAwait(false);
				// With a guard, the response passes through Complete; without one it is returned
				// unchanged.
				return guard?.Complete(response) ?? response;
			}
			finally
			{
				output.SemaphoreSlim.Release();
			}
		}, token, false).ConfigureAwait(false);
	}

	private static Task RunMilestoneWorkAsync(
		Func<CancellationToken, Task> work,
		CancellationToken cancellationToken)
	{
		// The work is started with CancellationToken.None so Task.Run never skips it; the caller's
		// token is handed to the work, which decides how to handle it.
		return Task.Run(() => work(cancellationToken), CancellationToken.None);
	}

	private Task<string> SaveLocomotiveSpeedProfileAsync(
		SaveLocomotiveSpeedProfileRequest request,
		CancellationToken requestToken)
	{
		_ = requestToken;
		return milestone.RunLocomotiveSpeedWriteAsync(
			request.OrganizationId,
			request.MountId,
			request.AccountToken,
			request.IdempotencyKey,
			async (currentAccount, organizationCertificate, files, idempotencyKey, operatorId, token) =>
			{
				var inventory = await files.ReadLocomotiveSpeedSettingsAsync(token).ConfigureAwait(false);
				var profile = LocomotiveSpeedProfile.Create(request.RequestedId, request.DisplayName,
					request.Description, operatorId, request.MaximumUserLimitKph, request.ControlSlider,
					request.TrackBrakeEvidence,
					request.InitialNotchAssignments, [], null);
				var result = await files.ApplyLocomotiveSpeedMutationAsync(inventory.InventoryVersion, false,
					[new NativeLocomotiveSpeedProfileWrite(profile)], null,
					organizationCertificate.EncodedCertificate,
					new("android", "runtime", null), idempotencyKey, operatorId, organizationCertificate.OrganizationId,
					currentAccount.DeviceIdentifier, token).ConfigureAwait(false);
				return Json(result);
			});
	}

	private async Task<string> SelectLocomotiveSpeedProfileAsync(
		SelectLocomotiveSpeedProfileRequest request,
		CancellationToken requestToken)
	{
		_ = requestToken;
		return await milestone.RunLocomotiveSpeedWriteAsync(
			request.OrganizationId,
			request.MountId,
			request.AccountToken,
			request.IdempotencyKey,
			async (_, organizationCertificate, files, idempotencyKey, operatorId, token) =>
			{
				var inventory = await files.ReadLocomotiveSpeedSettingsAsync(token).ConfigureAwait(false);
				var result = await files.ApplyLocomotiveSpeedMutationAsync(inventory.InventoryVersion, false,
					[], new(request.LocomotiveIdentity,
						request.LocomotiveIdentity is null ? null : request.SelectedProfileId,
						request.LocomotiveIdentity is null ? request.OrganizationDefaultProfileId : null),
					organizationCertificate.EncodedCertificate,
					new("android", "runtime", null), idempotencyKey, operatorId, organizationCertificate.OrganizationId,
					null, token).ConfigureAwait(false);
				return Json(result);
			});
	}

	private async Task<string> ReadLocomotiveSpeedProfilesAsync(
		ReadLocomotiveSpeedProfilesRequest request,
		CancellationToken requestToken)
	{
		_ = requestToken;
		var result = await milestone.RunAuthenticatedAsync(
			request.OrganizationId,
			request.MountId,
			request.AccountToken,
			async (_, _, files, _, _, token) =>
			{
				var inventory = await files.ReadLocomotiveSpeedSettingsAsync(token).ConfigureAwait(false);
				return Json(LocomotiveSpeedProfilesSnapshot.FromInventory(inventory));
			},
			static (_, _) => Json(LocomotiveSpeedProfilesSnapshot.Empty),
			CancellationToken.None).ConfigureAwait(false);
		return result.Handled ? result.Response : Json(LocomotiveSpeedProfilesSnapshot.Empty);
	}

	private async Task<string> PreflightLocomotiveSpeedWriteAsync(
		PreflightLocomotiveSpeedWriteRequest request,
		CancellationToken requestToken)
	{
		_ = requestToken;
		var result = await milestone.RunAuthenticatedAsync(
			request.OrganizationId,
			request.MountId,
			request.AccountToken,
			(_, _, files, _, _, token) => files.PreflightLocomotiveSpeedWriteAsync(request.Items, token),
			static (_, _) => new LocomotiveSpeedWritePreflightResult(false, false, "service_unavailable"),
			CancellationToken.None).ConfigureAwait(false);
		return Json(result);
	}
}
