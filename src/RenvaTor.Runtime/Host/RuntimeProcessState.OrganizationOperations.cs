/*
 * Runs organization-scoped host operations: reading, saving or selecting locomotive speed
 * profiles, queueing node capability reports, forwarding simulation freight commands and assigning
 * physical cabs. Shared fields such as organizationFiles and simulation are read under
 * accountGate, then checked against the caller's organization, mount or account before any async
 * work runs outside the lock. Results go into slot zero of a caller-supplied array, and the
 * returned string is an error code, null on success. The profile and cab paths turn file and
 * argument exceptions into error codes instead of letting them escape.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;
namespace RenvaTor.Runtime.Host;
internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
  private async Task<string?> ReadLocomotiveSpeedProfilesAsync(
    ReadLocomotiveSpeedProfilesRequest request,
    SaveLocomotiveSpeedProfileRequest? save,
    SelectLocomotiveSpeedProfileRequest? select,
    Guid organization,
    Guid operatorId,
    LocomotiveSpeedProfilesSnapshot?[] profiles)
  {
    try
    {
      // Only saves and selections are refused while native file setup is blocked, so plain reads
      // still work.
      if (save is not null ||
        select is not null)
      {
        if (NativeFileSetupBlocked)
          return "organization_session_active";
      }
      OrganizationFileOwner? files;
      // The owner is read under the lock and then used outside it, so the mount check below guards
      // against it having been replaced.
      lock (accountGate) files = organizationFiles;
      if (files is null ||
        files.Snapshot.OrganizationId != organization ||
        files.Snapshot.MountId != request.MountId)
        return "organization_mount_changed";
      var inventory = await files.ReadLocomotiveSpeedInventoryAsync(
        request.MountId,
        request.ExpectedCatalogRevision).ConfigureAwait(false);
      // When a request has both a select and a save, only the select is applied.
      if (select is not null)
      {
        var selectFailure = SelectLocomotiveSpeedProfileRefusal(
          inventory,
          select);
        if (selectFailure is not null) return selectFailure;
        var selected = await files.SelectLocomotiveSpeedVariantAsync(
          select.MountId,
          select.LocomotiveId,
          select.VariantId,
          select.ExpectedCatalogRevision,
          select.ExpectedLibraryRevision).ConfigureAwait(false);
        // Reading again at the catalog revision the selection returned makes the projection show
        // the new state.
        inventory = await files.ReadLocomotiveSpeedInventoryAsync(
          select.MountId,
          selected.CatalogRevision).ConfigureAwait(false);
      }
      else if (save is not null)
      {
        var saved = await files.SaveLocomotiveSpeedMeasurementsAsync(
          save.MountId,
          save.LocomotiveId,
          save.Name,
          Timings(save.Forward),
          Timings(save.Reverse),
          save.ExpectedCatalogRevision,
          save.ExpectedLibraryRevision,
          operatorId,
          DateTimeOffset.UtcNow).ConfigureAwait(false);
        inventory = await files.ReadLocomotiveSpeedInventoryAsync(
          save.MountId,
          saved.CatalogRevision).ConfigureAwait(false);
      }
      else if (request.LocomotiveId is { } requested &&
        requested != Guid.Empty &&
        inventory.Sources.All(row => row.LocomotiveId != requested))
        return "native_speed_profile_locomotive_invalid";
      // The locomotive comes from the save first, then the select, then the read request.
      var locomotiveId = save?.LocomotiveId ?? select?.LocomotiveId ??
        request.LocomotiveId;
      // After a save or select, the listing restarts at offset zero with no filter.
      var offset = save is not null || select is not null ? 0 :
        request.Offset;
      var filter = save is not null || select is not null ? null :
        request.Filter;
      // The last argument is true only when native file setup is not blocked.
      profiles[0] = ProjectLocomotiveSpeedProfiles(
        inventory,
        locomotiveId,
        offset,
        filter,
        !NativeFileSetupBlocked);
      return null;
    }
    catch (Exception failure) when (IsFileFailure(failure) ||
      failure is ArgumentException)
    {
      return LocomotiveSpeedProfileFailure(failure);
    }
  }

  private void QueueCapabilityReport(CancellationToken token)
  {
    // Chaining onto the previous task runs reports one at a time. Each starts after the previous
    // one finishes, even if it faulted or was cancelled, because of CancellationToken.None and
    // TaskContinuationOptions.None. Unwrap turns the nested task into one task that completes with
    // the report.
    capabilityWork = capabilityWork.ContinueWith(
      _ => ReportNodeCapabilityAsync(token),
      CancellationToken.None,
      TaskContinuationOptions.None,
      TaskScheduler.Default).Unwrap();
  }

  private async Task<string?> SimulationOperationAsync(
    UserAccountSnapshot admitted,
    SimulationOperationsCommand command,
    SimulationFreightSnapshot?[] freight)
  {
    OrganizationSimulationSession? session;
    lock (accountGate)
    {
      session = simulation;
      // The command only goes through while the admitted account still matches the account that
      // owns the current session.
      if (session is null || admitted != simulationAccount)
        return "simulation_session_changed";
    }
    var (error, result) = await session.CommandFreightAsync(command, CancellationToken.None)
      .ConfigureAwait(false);
    // The result is stored even when an error code comes back with it.
    freight[0] = result;
    return error;
  }

  private async Task<string?> AssignPhysicalCabAsync(
    UserAccountSnapshot currentAccount,
    PhysicalCabAssignmentRequest request,
    Guid organization,
    OperatorAccountOwner owner,
    string path,
    Guid actor,
    PhysicalCabAssignmentResult?[] result,
    CancellationToken cancellation)
  {
    // Given to the startup calls so they can find out mid-operation that the owner's account
    // snapshot has changed.
    string? AccountChanged() =>
      owner.Snapshot == currentAccount ? null : "auth_account_changed";
    try
    {
      var startup = FindPhysicalControl(new PhysicalControlRequest(
        request.Startup, null, null, null, true, false));
      if (startup is null) return "physical_startup_changed";
      if (startup.Scope.OrganizationId != organization)
        return "organization_mount_changed";
      // Any path other than takeover, known or not, falls back to AssignCabAsync, the same as
      // associate.
      var assigned = path switch
      {
        "/api/v1/organization-files/physical-cabs/takeover" =>
          await startup.TakeoverForAppAsync(
            request, actor, cancellation, AccountChanged).ConfigureAwait(false),
        "/api/v1/organization-files/physical-cabs/associate" =>
          await startup.AssignCabAsync(
            request, actor, cancellation, AccountChanged).ConfigureAwait(false),
        _ =>
          await startup.AssignCabAsync(
            request, actor, cancellation, AccountChanged).ConfigureAwait(false)
      };
      result[0] = assigned;
      return assigned.ErrorMessage;
    }
    catch (Exception failure) when (IsFileFailure(failure) ||
      failure is ArgumentException)
    {
      // Only the exception message is mapped to a startup reason code.
      return PhysicalStartupReason(failure.Message);
    }
  }
}
