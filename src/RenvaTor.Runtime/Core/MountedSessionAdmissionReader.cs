/*
 * Decides whether an operations session on the mounted package may be admitted, returning either
 * the session with the package's save-state generations or a refusal reason. Read runs every check
 * inside the package database's exclusive section, and inside the stage journal's exclusive
 * section nested within it. The checks go in order: stage fence, package coherence hold, layout
 * identity, session lookup and completion. Any of the listed store failures becomes one refusal
 * instead of propagating.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using NSec.Cryptography;

namespace RenvaTor.Runtime.Core;

internal sealed class MountedSessionAdmissionReader(
    PackageWorkingStore package,
    PackageStageJournalStore stages,
    RSA issuer,
    LocalInstallIdentityStore install,
    TimeProvider? clock = null)
{
    private readonly PackageWorkingStore package = package;
    private readonly PackageStageJournalStore stages = stages;
    private readonly RSA issuer = issuer;
    private readonly LocalInstallIdentityStore install = install;
    private readonly TimeProvider? clock = clock;

    internal MountedSessionAdmission Read(
        Guid layout,
        Guid session,
        string? transitionToken = null,
        bool restoringPrevious = false,
        DateTimeOffset? observedAtUtc = null)
    {
        try
        {
            return package.Database.ExecuteExclusive(() =>
                stages.ExecuteExclusive(() =>
                {
                    // Without a transition token, a request to restore the previous state is
                    // refused outright, and a normal request goes through the ordinary admission
                    // fence at the observed time. With a token, the transition fence decides.
                    string? scopeReason = transitionToken is null
                        ? restoringPrevious
                            ? "package_transition_operate_scope_invalid"
                            : stages.AdmissionFence(layout, observedAtUtc)
                        : stages.TransitionAdmissionFence(layout, transitionToken, restoringPrevious);
                    if (scopeReason is not null) return Refuse(scopeReason);
                    string? holdReason = package.LifecycleCoherenceReason;
                    if (holdReason is not null) return Refuse("package_coherence_hold:" + holdReason);
                    // An empty layout id is refused even before it is compared with the package's
                    // layout.
                    if (layout == Guid.Empty || layout != package.Inspection.Package.Identity.LayoutId)
                        return Refuse("layout_identity_mismatch");
                    LocalPackageSessionResult result = package.Sessions.ByOpsId(layout, session);
                    if (!result.Accepted) return Refuse(result.Reason);
                    if (result.Session.Status == "completed") return Refuse("local_ops_session_completed");
                    // When the caller supplies an observation time, the save state is evaluated
                    // against that fixed instant; otherwise the injected clock is passed through,
                    // and it may be null.
                    WorkingSealState saved = package.GetSaveState(issuer, install,
                        observedAtUtc is null ? clock : new CapturedUtcTimeProvider(observedAtUtc.Value));
                    return new MountedSessionAdmission(result.Session, saved.Package,
                        saved.WorkingGeneration, saved.SealedGeneration);
                }));
        }
        catch (Exception ex) when (
            ex is CryptographicException
            or InvalidDataException
            or IOException
            or SqliteException
            or UnauthorizedAccessException
            or ObjectDisposedException)
        {
            return Refuse("local_package_store_unavailable");
        }
    }

    /// <summary>
    /// A refusal carries no session or package and zero for both generations, so only the reason is
    /// meaningful.
    /// </summary>
    private static MountedSessionAdmission Refuse(string reason) => new(null, null, 0, 0, reason);
}
