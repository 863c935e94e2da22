/*
 * Runs cloud calls for the signed-in operator account and turns each transport result into a local
 * answer with a reason code. Each direct call captures the current grant and organization under
 * the gate lock, awaits the cloud transport outside the lock, then calls StillCurrent to check
 * that the same grant object is still current before trusting the result. If sign-out, stop or
 * grant replacement happened during the await, the result is discarded as changed or stopped.
 * Cloud reason strings are translated to local codes by Reason. The catalog, crew, session and
 * preference methods all hand a lambda that binds their arguments to RunCatalogAsync, together
 * with the caller's expected account snapshot.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Authentication.Cloud;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class OperatorAccountOwner : IDisposable, IAsyncDisposable
{
    private Task? crewOperation;
    private readonly OperatorCredentialStore credentials;
    private readonly CloudDeviceAuthTransport cloud;
    private readonly TimeProvider clock;
    /// <summary>
    /// Compared by reference in StillCurrent, so assigning a new grant, even one with the same
    /// contents, makes every call still in flight with the old grant report a change.
    /// </summary>
    private CloudAccessGrant? currentGrant;
    private Task? active;
    /// <summary>
    /// While set, TryCaptureGrant refuses to hand out a grant and StillCurrent rejects any result
    /// that arrives afterwards.
    /// </summary>
    private bool stopping;
    private bool outstandingPriorSessionRevocation;

    internal const string DriverUsageUnknownInstall = "unknown install";

    private Action<Guid>? organizationSignedIn;

    private Task<UserOrganizationsResult>? organizationDirectory;

    private const int MaximumRenewalAttempt = 16;

    private ITimer? renewal;
    private int renewalAttempt;

    /// <summary>
    /// Registers this install with the cloud. A result is accepted only while
    /// the captured grant is still the current one.
    /// </summary>
    internal async Task<InstallRegistrationResult> RegisterInstallAsync(
        Guid installId,
        byte[] publicKey,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the grant is captured, so a token that is already
        // cancelled throws instead of returning auth_required.
        cancellationToken.ThrowIfCancellationRequested();
        // On failure the organization id is the one the account snapshot reports, or Guid.Empty if
        // it has none.
        if (!TryCaptureGrant(out CloudAccessGrant? grant, out Guid organizationId))
        {
            return new InstallRegistrationResult(false, null, "auth_required");
        }

        CloudAuthResult<CloudInstallRegistration> result;
        try
        {
            // The lock is not held across this await, so the account can change while the request
            // is in flight; the check after the try block catches that case.
            result = await cloud.RegisterInstallAsync(
                grant!, installId, publicKey, cancellationToken).ConfigureAwait(false);
        }
        catch (CloudAuthException exception)
        {
            return new InstallRegistrationResult(
                false, organizationId, Reason(exception.Reason));
        }
        catch (ObjectDisposedException)
        {
            // An ObjectDisposedException from the transport is reported as a stopped account
            // rather than as a cloud failure.
            return new InstallRegistrationResult(
                false, organizationId, "auth_account_stopped");
        }

        // Even a successful registration is dropped if the grant changed or the account signed out
        // meanwhile, so the answer can never be credited to a different session.
        if (!StillCurrent(grant!))
        {
            return new InstallRegistrationResult(
                false, organizationId, "auth_account_changed");
        }
        // Success needs both an Observed disposition and a value with Accepted true; an accepted
        // value with any other disposition falls through to the later branches.
        if (result.Disposition == CloudAuthDisposition.Observed
            && result.Value is { Accepted: true })
        {
            return new InstallRegistrationResult(true, organizationId, null);
        }
        // Only a refusal that carries reason text takes this path; a refusal without text falls to
        // the generic mapping below.
        if (result.Value is { } registration && !registration.Accepted
            && registration.Reason is { } refusal)
        {
            // Record only the stable cause in the trace.
            RuntimeTrace.Write("install registration refused by the service");
            // The service's refusal text travels to the operator in OperatorMessage, while the
            // reason code stays fixed so callers can match on it.
            return new InstallRegistrationResult(false, organizationId, "install_registration_refused")
            {
                OperatorMessage = refusal
            };
        }
        // For example, a result reason of "cloud_auth_rate_limited" becomes "auth_rate_limited",
        // and an unrecognised reason becomes "cloud_unavailable".
        return new InstallRegistrationResult(false, organizationId, Reason(result.Reason));
    }

    /// <summary>Retrieve the server-authorized layout rows visible to this install.</summary>
    internal async Task<CloudLayoutsResult> GetCloudLayoutsAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Every failure path returns an empty layout array, never a default one, so callers can
        // enumerate the rows without checking IsDefault.
        if (!TryCaptureGrant(out CloudAccessGrant? grant, out Guid organizationId))
        {
            return new CloudLayoutsResult(
                false,
                organizationId,
                ImmutableArray<CloudLayoutRow>.Empty,
                "auth_required");
        }
        CloudAuthResult<CloudLayoutDirectory> result;
        try
        {
            result = await cloud.GetLayoutsAsync(grant!, cancellationToken).ConfigureAwait(false);
        }
        catch (CloudAuthException exception)
        {
            return new CloudLayoutsResult(
                false,
                organizationId,
                ImmutableArray<CloudLayoutRow>.Empty,
                Reason(exception.Reason));
        }
        catch (ObjectDisposedException)
        {
            return new CloudLayoutsResult(
                false,
                organizationId,
                ImmutableArray<CloudLayoutRow>.Empty,
                "auth_account_stopped");
        }
        if (!StillCurrent(grant!))
        {
            return new CloudLayoutsResult(
                false,
                organizationId,
                ImmutableArray<CloudLayoutRow>.Empty,
                "auth_account_changed");
        }
        // AsSpan().ToArray() copies the rows into a new array, and AsImmutableArray wraps that
        // copy without copying again, so the result shares no storage with the transport's
        // directory.
        return result.Disposition == CloudAuthDisposition.Observed && result.Value is { } layouts
            ? new CloudLayoutsResult(true, organizationId, ImmutableCollectionsMarshal.AsImmutableArray(layouts.Layouts.AsSpan().ToArray()), null)
            : new CloudLayoutsResult(
                false,
                organizationId,
                ImmutableArray<CloudLayoutRow>.Empty,
                Reason(result.Reason));
    }

    /// <summary>
    /// Unlike the other direct calls, transport exceptions and a changed grant give a plain failure
    /// with no reason code. Specific cloud reasons instead set one of the three trailing flags or
    /// the authority_required code.
    /// </summary>
    internal async Task<PackageStatusAnswer> ReadPackageJobAsync(
        Guid jobId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The organization id is discarded because the package answer has no field for it.
        if (!TryCaptureGrant(out CloudAccessGrant? grant, out Guid _))
        {
            // When no grant can be captured, the answer carries auth_required and sets the second
            // of the three trailing flags.
            return new PackageStatusAnswer(false, "", null, null, null, "auth_required", null, 0, false, true, false);
        }
        CloudAuthResult<CloudPackageJobStatus> result;
        try
        {
            result = await cloud.GetPackageJobAsync(
                grant!, jobId, cancellationToken).ConfigureAwait(false);
        }
        catch (CloudAuthException)
        {
            return new PackageStatusAnswer(false, "", null, null, null, null, null, 0, false, false, false);
        }
        catch (ObjectDisposedException)
        {
            return new PackageStatusAnswer(false, "", null, null, null, null, null, 0, false, false, false);
        }
        if (!StillCurrent(grant!))
        {
            return new PackageStatusAnswer(false, "", null, null, null, null, null, 0, false, false, false);
        }
        // These reason checks come before the disposition check, so they apply whatever
        // disposition the transport reported.
        if (result.Reason == "cloud_package_job_not_found")
        {
            // A job the service cannot find sets the first of the three trailing flags and no
            // reason code.
            return new PackageStatusAnswer(false, "", null, null, null, null, null, 0, true, false, false);
        }
        if (result.Reason is "cloud_auth_credential_rejected"
            or "cloud_package_export_not_permitted")
        {
            // A rejected credential and a refused export are treated the same, with
            // authority_required and the same flag as a missing grant.
            return new PackageStatusAnswer(false, "", null, null, null, "authority_required", null, 0, false, true, false);
        }
        if (result.Reason == "cloud_auth_payload_invalid")
        {
            // An invalid payload sets only the third trailing flag.
            return new PackageStatusAnswer(false, "", null, null, null, null, null, 0, false, false, true);
        }
        // On success the status fields are passed through unchanged, including the service's own
        // reason code, message and retry delay.
        return result.Disposition == CloudAuthDisposition.Observed && result.Value is { } status
            ? new PackageStatusAnswer(true, status.State, status.Sha256, status.SizeBytes, status.Url,
                status.ReasonCode, status.OperatorMessage, status.RetryAfterSeconds, false, false, false)
            : new PackageStatusAnswer(false, "", null, null, null, null, null, 0, false, false, false);
    }

    /// <summary>
    /// The grant and the organization id are read under one lock, so they always come from the same
    /// moment.
    /// </summary>
    private bool TryCaptureGrant(out CloudAccessGrant? grant, out Guid organizationId)
    {
        lock (gate)
        {
            UserAccountSnapshot account = SnapshotLocked();
            // Capture needs all three conditions: not stopping, a SignedIn status, and a non-null
            // grant.
            if (stopping || account.Status != UserAccountStatus.SignedIn || currentGrant is null)
            {
                grant = null;
                organizationId = account.AuthorizedOrganizationId ?? Guid.Empty;
                return false;
            }
            grant = currentGrant;
            // On success the organization comes from the grant's stored identity rather than from
            // the snapshot's authorized organization.
            organizationId = grant.Stored.Identity.OrganizationId;
            return true;
        }
    }

    private bool StillCurrent(CloudAccessGrant grant)
    {
        // All three conditions from TryCaptureGrant are checked again, with grant identity in
        // place of the null check, so a sign-out followed by sign-in with a new grant still counts
        // as changed.
        lock (gate) { return !stopping && ReferenceEquals(currentGrant, grant) && SnapshotLocked().Status == UserAccountStatus.SignedIn; }
    }

    /// <summary>
    /// Two cloud reasons map to auth_organization_not_permitted. cloud_layouts_unsupported keeps
    /// its name, and every unlisted reason, including one this switch does not know, becomes
    /// cloud_unavailable.
    /// </summary>
    private static string Reason(string cloudReason) => cloudReason switch
    {
        "cloud_auth_credential_rejected" => "auth_access_rejected",
        "cloud_auth_not_permitted" or "cloud_install_registration_not_permitted"
            => "auth_organization_not_permitted",
        "cloud_auth_rate_limited" => "auth_rate_limited",
        "cloud_layouts_unsupported" => "cloud_layouts_unsupported",
        "cloud_install_registration_unsupported" => "install_registration_unsupported",
        "cloud_install_registration_rejected" => "install_registration_refused",
        "cloud_auth_payload_invalid" => "cloud_invalid_response",
        _ => "cloud_unavailable"
    };

    /// <summary>
    /// Each catalog method supplies only the transport call; RunCatalogAsync passes in the grant
    /// and token, and the lambda captures the method's own arguments.
    /// </summary>
    internal Task<CatalogOutcome<CloudRosterSnapshot>> GetRollingStockAsync(
        UserAccountSnapshot expected,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetRollingStockAsync(grant, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudRosterSnapshot>> GetConsistsAsync(
        UserAccountSnapshot expected,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetConsistsAsync(grant, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudCrewCatalogSnapshot>> GetCrewCatalogMembersAsync(
        UserAccountSnapshot expected,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetCrewCatalogMembersAsync(grant, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudCrewCallerEligibility>> GetCrewCallerEligibilityAsync(
        UserAccountSnapshot expected, CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetCrewCallerEligibilityAsync(grant, token),
            cancellationToken);

    /// <summary>
    /// The operating session id is required here and is passed as is.
    /// </summary>
    internal Task<CatalogOutcome<CloudCrewCatalogSnapshot>> GetCrewPrincipalsAsync(
        UserAccountSnapshot expected,
        Guid opsSessionId,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetCrewPrincipalsAsync(grant, opsSessionId, token),
            cancellationToken);

    /// <summary>
    /// Unlike GetCrewPrincipalsAsync, the session id is nullable and is passed to the transport
    /// unchanged, null included.
    /// </summary>
    internal Task<CatalogOutcome<CloudCrewCatalogSnapshot>> GetCrewAssignmentsAsync(
        UserAccountSnapshot expected,
        Guid? opsSessionId,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetCrewAssignmentsAsync(grant, opsSessionId, token),
            cancellationToken);

    /// <summary>
    /// The crew write methods return a write receipt and pass their request object through
    /// unchanged.
    /// </summary>
    internal Task<CatalogOutcome<CloudCrewWriteReceipt>> CreateCrewCatalogMemberAsync(
        UserAccountSnapshot expected,
        CloudCrewCreateMemberRequest request,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.CreateCrewCatalogMemberAsync(grant, request, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudCrewWriteReceipt>> AssignCrewAsync(
        UserAccountSnapshot expected,
        CloudCrewAssignRequest request,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.AssignCrewAsync(grant, request, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudCrewWriteReceipt>> BindCrewThrottleAsync(
        UserAccountSnapshot expected,
        CloudCrewBindThrottleRequest request,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.BindCrewThrottleAsync(grant, request, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudCrewWriteReceipt>> ReleaseCrewAsync(
        UserAccountSnapshot expected,
        CloudCrewReleaseRequest request,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.ReleaseCrewAsync(grant, request, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudCrewWriteReceipt>> LinkCrewThrottleAsync(
        UserAccountSnapshot expected,
        CloudCrewLinkThrottleRequest request,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.LinkCrewThrottleAsync(grant, request, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudOperatingSessionSnapshot>> GetOperatingSessionsAsync(
        UserAccountSnapshot expected, CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetOperatingSessionsAsync(grant, token),
            cancellationToken);

    /// <summary>
    /// Ending a session uses the gameplay session id given by the caller.
    /// </summary>
    internal Task<CatalogOutcome<CloudSessionEnd>> EndOperatingSessionAsync(
        UserAccountSnapshot expected,
        Guid gameplaySessionId,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.EndOperatingSessionAsync(grant, gameplaySessionId, token),
            cancellationToken);

    /// <summary>
    /// Starting a session and running a lifecycle request both return the session authority type.
    /// </summary>
    internal Task<CatalogOutcome<CloudSessionAuthority>> StartOperatingSessionAsync(
        UserAccountSnapshot expected,
        CloudSessionStartRequest request,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.StartOperatingSessionAsync(grant, request, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudSessionAuthority>> RunSessionLifecycleAsync(
        UserAccountSnapshot expected,
        CloudSessionLifecycleRequest request,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.RunSessionLifecycleAsync(grant, request, token),
            cancellationToken);

    /// <summary>
    /// The readiness query is scoped by the layout id given by the caller.
    /// </summary>
    internal Task<CatalogOutcome<CloudOpsReadinessSnapshot>> GetOpsReadinessAsync(
        UserAccountSnapshot expected,
        Guid layoutId,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetOpsReadinessAsync(grant, layoutId, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudElementTypeSnapshot>> GetElementTypesAsync(
        UserAccountSnapshot expected,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetElementTypesAsync(grant, token),
            cancellationToken);

    /// <summary>
    /// Like the other catalog wrappers, this one depends on the expected snapshot given by the
    /// caller.
    /// </summary>
    internal Task<CatalogOutcome<CloudInterfacePreferences>> GetInterfacePreferencesAsync(
        UserAccountSnapshot expected,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetInterfacePreferencesAsync(grant, token),
            cancellationToken);
}
