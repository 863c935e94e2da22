using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Navigation;

/// <summary>
/// The attended crew catalog over the native cloud backend. Reads of members, principals and assignments
/// return an empty list for a signed-out caller and throw on a genuine catalog failure; create, assign,
/// bind, link and release are cloud authority writes carrying the acting member's own session.
/// </summary>
public sealed class NativeCrewCatalog : ICrewCatalog
{
    /// <summary>
    /// Operation names label the thrown NativeCatalogUnavailableException, so a failure reports
    /// which read broke.
    /// </summary>
    private const string MembersOperation = "catalog.crew.members";
    private const string PrincipalsOperation = "catalog.crew.principals";
    private const string AssignmentsOperation = "catalog.crew.assignments";

    /// <summary>
    /// Held as the narrowed crew surface; the constructor guarantees it is never null.
    /// </summary>
    private readonly INativeCrewCatalogClient backend;

    /// <summary>
    /// Construction fails outright when the account client lacks the crew surface, so a missing
    /// capability surfaces at composition rather than on first read.
    /// </summary>
    public NativeCrewCatalog(IUserAccountClient account)
    {
        // A backend advertises crew only by also carrying the crew catalog surface; probe it up front.
        backend = account as INativeCrewCatalogClient
            ?? throw new InvalidOperationException("This backend does not carry a crew catalog.");
    }

    public async Task<IReadOnlyList<CrewMember>> ListMembersAsync(CancellationToken cancellationToken = default)
    {
        // Throws NativeCatalogUnavailableException on a real catalog failure; only a signed-out
        // caller reaches the empty branch.
        var crew = await ReadAsync(backend.ListCrewMembersAsync(cancellationToken), MembersOperation)
            .ConfigureAwait(false);
        // Roster rows are always humans representing themselves: kind Human, principal id equal to
        // the member id, no persona or readiness message.
        return crew is not null
            ? crew.Members.Select(row => new CrewMember(
                row.Id, row.Name, row.Callsign, Status(row.Status), row.IsAvailableForAssignment,
                row.QualifiedRoles, row.ActiveAssignmentId, CrewAssignmentPrincipalKind.Human, row.Id, null,
                null, row.UserId, IsSignedInUser: false)).ToList()
            : Array.Empty<CrewMember>();
    }

    /// <summary>
    /// Null means "unknown", covering both a thrown backend failure and an unsuccessful or empty
    /// result; callers must not read null as eligible.
    /// </summary>
    public async Task<CrewCallerEligibility?> ReadCallerEligibilityAsync(CancellationToken cancellationToken = default)
    {
        CloudCrewEligibilityResult result;
        try
        {
            result = await backend.ReadCrewCallerEligibilityAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so a cancelled read is not mistaken for an ineligible
            // caller.
            throw;
        }
        // Any other failure makes the read fail closed.
        catch (Exception)
        {
            return null;
        }
        // Success without an eligibility payload is treated the same as a failure.
        return result is { Success: true, Eligibility: { } eligibility }
            ? new CrewCallerEligibility(eligibility.HasLiveRow, eligibility.IsEligible, eligibility.Reason)
            : null;
    }

    public async Task<IReadOnlyList<CrewMember>> ListPrincipalsAsync(
        Guid opsSessionId, CancellationToken cancellationToken = default)
    {
        // Unlike the roster read, this passes the ops session id, so the principal list is
        // session-scoped.
        var crew = await ReadAsync(backend.ListCrewPrincipalsAsync(opsSessionId, cancellationToken), PrincipalsOperation)
            .ConfigureAwait(false);
        if (crew is null)
        {
            // Signed out: no principals, and the account read below is skipped too.
            return Array.Empty<CrewMember>();
        }

        // A staffed principal needs its account in the visible menu. A null map (signed out, a member,
        // or a catalog failure) simply keeps account-neutral memberships in.
        var accounts = crew.Principals.Any(principal => principal.ActiveAssignmentId is not null)
            ? await ReadAccountsAsync(cancellationToken).ConfigureAwait(false)
            : null;

        // Status arrives as text here but as an int on roster rows, hence the separate
        // PrincipalStatus mapping.
        return crew.Principals.Select(row => new CrewMember(
            row.PrincipalId, row.Name, row.Callsign, PrincipalStatus(row.Status), row.IsAvailable,
            row.QualifiedRoles, row.ActiveAssignmentId, PrincipalKind(row.PrincipalKind), row.CrewMemberId, row.NpcPersonaId,
            row.ReadinessMessage, Account(accounts, row.CrewMemberId), IsSignedInUser: false)).ToList();
    }

    /// <summary>
    /// The account map the session-scoped list cannot carry: principal rows expose no account user id.
    /// This reads the caller's own roster only when a staffed principal needs the join; a signed-out caller
    /// or a catalog failure yields null, which leaves the menu account-neutral instead of failing the list.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, Guid>?> ReadAccountsAsync(CancellationToken cancellationToken)
    {
        CloudCrewCatalogSnapshot? roster;
        try
        {
            // A second roster round-trip made only for the account join; its failure is swallowed
            // below so the principal list still returns.
            roster = await ReadAsync(backend.ListCrewMembersAsync(cancellationToken), MembersOperation)
                .ConfigureAwait(false);
        }
        catch (NativeCatalogUnavailableException)
        {
            return null;
        }

        if (roster is null)
        {
            return null;
        }

        // A member whose rows disagree on the user id is left out rather than split across two accounts.
        return roster.Members
            .Where(m => m.UserId is not null)
            .GroupBy(m => m.Id)
            .Where(group => group.Select(m => m.UserId).Distinct().Count() == 1)
            .ToDictionary(group => group.Key, group => group.First().UserId!.Value);
    }

    /// <summary>
    /// Null whenever there is no map, no crew member id (such as a persona principal) or no entry
    /// for that member.
    /// </summary>
    private static Guid? Account(IReadOnlyDictionary<Guid, Guid>? accounts, Guid? crewMemberId)
        => accounts is not null && crewMemberId is { } member && accounts.TryGetValue(member, out var account)
            ? account
            : null;

    public Task<IReadOnlyList<CrewAssignment>> ListAssignmentsAsync(
        CancellationToken cancellationToken = default)
        => ListAssignmentsCoreAsync(null, cancellationToken);

    public Task<IReadOnlyList<CrewAssignment>> ListAssignmentsAsync(
        Guid opsSessionId, CancellationToken cancellationToken = default)
        => ListAssignmentsCoreAsync(opsSessionId, cancellationToken);

    public async Task<CrewWriteResult> CreateMemberAsync(
        CrewMemberCreate member, CancellationToken cancellationToken = default)
    {
        if (member is null)
        {
            return CrewWriteResult.Fail("A crew member needs a name.");
        }

        // Null roles are sent as an empty array; each role goes over the wire as its int value.
        var result = await backend.CreateCrewMemberAsync(new CloudCrewCreateMemberRequest(
                member.Name, member.Callsign,
                ImmutableCollectionsMarshal.AsImmutableArray(
                    (member.QualifiedRoles ?? Array.Empty<CrewRole>()).Select(role => (int)role).ToArray())), cancellationToken)
            .ConfigureAwait(false);
        return Write(result, "catalog.crew.createMember");
    }

    public async Task<CrewWriteResult> AssignAsync(CrewAssignRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null)
        {
            return CrewWriteResult.Fail("An assignment needs a train and a principal.");
        }

        // An empty ops session id is sent as null, so Guid.Empty never reaches the backend as a
        // real session.
        var result = await backend.AssignCrewAsync(new CloudCrewAssignRequest(
                request.TrainId, (int)request.Role, request.CrewMemberId, request.NpcPersonaId,
                request.DccAddress,
                request.OpsSessionId == Guid.Empty ? null : request.OpsSessionId,
                request.TerritoryCode, request.ThrottleDeviceId),
            cancellationToken).ConfigureAwait(false);
        return Write(result, "catalog.crew.assign");
    }

    public async Task<CrewWriteResult> BindThrottleAsync(
        Guid assignmentId, Guid opsSessionId, Guid trainId, Guid deviceId,
        CrewRole role, CancellationToken cancellationToken = default)
    {
        var result = await backend.BindCrewThrottleAsync(new CloudCrewBindThrottleRequest(
                assignmentId, opsSessionId, trainId, deviceId, (int)role), cancellationToken)
            .ConfigureAwait(false);
        return Write(result, "catalog.crew.bindThrottle");
    }

    public async Task<CrewWriteResult> LinkThrottleDeviceAsync(
        Guid assignmentId, Guid throttleDeviceId, CancellationToken cancellationToken = default)
    {
        var result = await backend.LinkCrewThrottleAsync(
                new CloudCrewLinkThrottleRequest(assignmentId, throttleDeviceId), cancellationToken)
            .ConfigureAwait(false);
        return Write(result, "catalog.crew.linkThrottle");
    }

    public async Task<CrewWriteResult> ReleaseAsync(
        Guid assignmentId, string reason, CancellationToken cancellationToken = default)
    {
        var result = await backend.ReleaseCrewAsync(
                new CloudCrewReleaseRequest(assignmentId, reason), cancellationToken)
            .ConfigureAwait(false);
        return Write(result, "catalog.crew.release");
    }

    private async Task<IReadOnlyList<CrewAssignment>> ListAssignmentsCoreAsync(
        Guid? opsSessionId, CancellationToken cancellationToken)
    {
        var crew = await ReadAsync(backend.ListCrewAssignmentsAsync(opsSessionId, cancellationToken), AssignmentsOperation)
            .ConfigureAwait(false);
        return crew is not null
            ? crew.Assignments.Select(row => new CrewAssignment(
                row.Id, row.CrewMemberId, row.CrewMemberName, row.TrainId, row.DccAddress,
                (CrewRole)row.Role, (CrewAssignmentStatus)row.Status, row.DurationMinutes,
                PrincipalKind(row.PrincipalKind), row.NpcPersonaId, row.PrincipalDisplayName)).ToList()
            : Array.Empty<CrewAssignment>();
    }

    /// <summary>
    /// The gateway contract: success yields the snapshot (possibly null); a signed-out caller yields null
    /// so the list still runs; every other failure is a real cloud error, so it is thrown rather than
    /// guessed into an absent caller or an empty crew.
    /// </summary>
    private static async Task<CloudCrewCatalogSnapshot?> ReadAsync(
        Task<CloudCrewCatalogResult> pending, string operation)
    {
        var result = await pending.ConfigureAwait(false);
        // A successful result may still carry a null snapshot, which callers handle like
        // signed-out: an empty list.
        if (result.Success)
        {
            return result.Crew;
        }

        if (NativeCatalogFailure.SignedOut(result.ErrorMessage))
        {
            return null;
        }

        // Every failure other than signed-out is thrown, so an outage is never shown as an empty
        // crew.
        throw new NativeCatalogUnavailableException(operation, result.ErrorMessage);
    }

    /// <summary>
    /// Ok carries the receipt's AuthorityFencePending flag, which is false when there is no
    /// receipt; failures are turned into a message rather than thrown.
    /// </summary>
    private static CrewWriteResult Write(CloudCrewWriteResult result, string operation)
        => result.Success
            ? CrewWriteResult.Ok(result.Receipt?.AuthorityFencePending ?? false)
            : CrewWriteResult.Fail(NativeCatalogFailure.Describe(operation, result.ErrorMessage));

    /// <summary>
    /// Unknown roster status codes fall back to Unavailable, keeping unrecognised members out of
    /// assignment.
    /// </summary>
    private static CrewStatus Status(int status)
        => Enum.IsDefined(typeof(CrewStatus), status) ? (CrewStatus)status : CrewStatus.Unavailable;

    private static CrewAssignmentPrincipalKind PrincipalKind(int kind)
        => Enum.IsDefined(typeof(CrewAssignmentPrincipalKind), kind)
            ? (CrewAssignmentPrincipalKind)kind
            : CrewAssignmentPrincipalKind.Human;

    /// <summary>
    /// Unparseable principal status text falls back to Available, which is the opposite default to
    /// roster rows.
    /// </summary>
    private static CrewStatus PrincipalStatus(string status)
        => Enum.TryParse<CrewStatus>(status, ignoreCase: true, out var parsed) ? parsed : CrewStatus.Available;
}
