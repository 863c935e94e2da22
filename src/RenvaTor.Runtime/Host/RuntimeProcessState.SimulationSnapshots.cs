/*
 * Forwards simulation queries and commands from the operator account to the organization
 * simulation session held in this object's `simulation` field, returning a `UserAccountResult`
 * and, for queries, the snapshot the session produced. Each entry point reads the owner's account
 * snapshot and requires it to operate locally with an authorized organization; otherwise it
 * answers "auth_required" without running anything. It then runs the work through
 * `owner.RunOrganizationOperationAsync`. There the callback, under `accountGate`, checks that the
 * admitted account is still `simulationAccount` and that a session exists. After that check it
 * awaits the session call outside the lock and hands back the session's reason string.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

// Per-process owner of the operator account and its client-side state: the
// simulation session that serves the account's commands and the physical
// layout written at startup.
internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// Template for the query methods below: the snapshot is captured into a local by the callback
    /// and stays null whenever the callback stops early, including on "auth_required" or
    /// "simulation_session_changed".
    /// </summary>
    internal async Task<(UserAccountResult Result, TrainCompositionSnapshot? Composition)> SimulationCompositionAsync(
        SimulationCompositionCommand command,
        OperatorAccountOwner owner,
        CancellationToken cancellationToken)
    {
        // The snapshot is read once, so the authorization check and the account passed to the
        // organization operation refer to the same value even if the owner's account changes
        // meanwhile.
        var account = owner.Snapshot;
        // For example, an account that operates locally but has a null `AuthorizedOrganizationId`
        // fails the pattern match, so the method returns "auth_required" with a null composition
        // and no operation starts.
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(false, account, "auth_required"), null);
        }

        // Written from inside the async callback and read only after the operation has been
        // awaited; if the callback never reaches the session call, the caller receives null.
        TrainCompositionSnapshot? composition = null;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async admitted =>
            {
                OrganizationSimulationSession? session;
                // Reading `simulation` and comparing `simulationAccount` under the same lock keeps
                // the pair consistent with whatever code swaps them together under `accountGate`.
                lock (accountGate)
                {
                    session = simulation;
                    // A session belongs to the account it was opened for: if the admitted account
                    // differs from `simulationAccount`, or no session is open, the command is
                    // refused rather than sent to another account's session.
                    if (admitted != simulationAccount || session is null)
                    {
                        return "simulation_session_changed";
                    }
                }

                // The call runs outside the lock because C# does not allow `await` inside a `lock`
                // body; the local `session` keeps the instance that passed the check even if the
                // field is replaced before the call completes.
                var (reason, value) = await session.CompositionAsync(command).ConfigureAwait(false);
                composition = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        // `result` comes from the organization operation, while `composition` is whatever the
        // session returned, which may itself be null alongside a failing reason.
        return (result, composition);
    }

    /// <summary>
    /// Same flow as the composition query, asking the session for its diagram.
    /// </summary>
    internal async Task<(UserAccountResult Result, SimulationDiagramSnapshot? Diagram)> SimulationDiagramAsync(
        SimulationDiagramRequest request,
        OperatorAccountOwner owner,
        CancellationToken cancellationToken)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(false, account, "auth_required"), null);
        }

        SimulationDiagramSnapshot? diagram = null;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async admitted =>
            {
                OrganizationSimulationSession? session;
                lock (accountGate)
                {
                    session = simulation;
                    if (admitted != simulationAccount || session is null)
                    {
                        return "simulation_session_changed";
                    }
                }

                // The session returns both a reason and a diagram; the reason becomes the
                // callback's return value, and the diagram is captured only for the caller.
                var (reason, value) = await session.DiagramAsync(request).ConfigureAwait(false);
                diagram = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        return (result, diagram);
    }

    /// <summary>
    /// Formation and freight take the same `SimulationSessionCommand` type but call different
    /// session methods.
    /// </summary>
    internal async Task<(UserAccountResult Result, SimulationFormationSnapshot? Formation)> SimulationFormationAsync(
        SimulationSessionCommand command,
        OperatorAccountOwner owner,
        CancellationToken cancellationToken)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(false, account, "auth_required"), null);
        }

        SimulationFormationSnapshot? formation = null;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async admitted =>
            {
                OrganizationSimulationSession? session;
                lock (accountGate)
                {
                    session = simulation;
                    if (admitted != simulationAccount || session is null)
                    {
                        return "simulation_session_changed";
                    }
                }

                // Reached only after the account and session check passed; the formation is stored
                // before the reason is returned.
                var (reason, value) = await session.FormationAsync(command).ConfigureAwait(false);
                formation = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        return (result, formation);
    }

    /// <summary>
    /// Returns the freight board reported by the session for a plain session command.
    /// </summary>
    internal async Task<(UserAccountResult Result, SimulationFreightSnapshot? Freight)> SimulationFreightAsync(
        SimulationSessionCommand command,
        OperatorAccountOwner owner,
        CancellationToken cancellationToken)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(false, account, "auth_required"), null);
        }

        SimulationFreightSnapshot? freight = null;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async admitted =>
            {
                OrganizationSimulationSession? session;
                lock (accountGate)
                {
                    session = simulation;
                    if (admitted != simulationAccount || session is null)
                    {
                        return "simulation_session_changed";
                    }
                }

                var (reason, value) = await session.FreightAsync(command).ConfigureAwait(false);
                freight = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        return (result, freight);
    }

    /// <summary>
    /// Differs from the other queries in forwarding `cancellationToken` into the session call as
    /// well as into the organization operation.
    /// </summary>
    internal async Task<(UserAccountResult Result, SimulationIndustrySnapshot? Industry)> SimulationIndustryAsync(
        SimulationIndustryCommand command,
        OperatorAccountOwner owner,
        CancellationToken cancellationToken)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(false, account, "auth_required"), null);
        }

        SimulationIndustrySnapshot? industry = null;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async admitted =>
            {
                OrganizationSimulationSession? session;
                lock (accountGate)
                {
                    session = simulation;
                    if (admitted != simulationAccount || session is null)
                    {
                        return "simulation_session_changed";
                    }
                }

                // The token captured here is the caller's token, so cancelling it reaches both the
                // organization operation and the session's industry work.
                var (reason, value) = await session.IndustryAsync(command, cancellationToken).ConfigureAwait(false);
                industry = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        return (result, industry);
    }

    /// <summary>
    /// Inspection query; failures follow the same two early reasons as the other queries.
    /// </summary>
    internal async Task<(UserAccountResult Result, SimulationInspectionSnapshot? Inspection)> SimulationInspectionAsync(
        SimulationInspectionCommand command,
        OperatorAccountOwner owner,
        CancellationToken cancellationToken)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(false, account, "auth_required"), null);
        }

        SimulationInspectionSnapshot? inspection = null;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async admitted =>
            {
                OrganizationSimulationSession? session;
                lock (accountGate)
                {
                    session = simulation;
                    if (admitted != simulationAccount || session is null)
                    {
                        return "simulation_session_changed";
                    }
                }

                var (reason, value) = await session.InspectionAsync(command).ConfigureAwait(false);
                inspection = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        return (result, inspection);
    }

    /// <summary>
    /// Mechanic query, following the same sequence of admission check and then the session call.
    /// </summary>
    internal async Task<(UserAccountResult Result, SimulationMechanicSnapshot? Mechanic)> SimulationMechanicAsync(
        SimulationMechanicCommand command,
        OperatorAccountOwner owner,
        CancellationToken cancellationToken)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(false, account, "auth_required"), null);
        }

        SimulationMechanicSnapshot? mechanic = null;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async admitted =>
            {
                OrganizationSimulationSession? session;
                lock (accountGate)
                {
                    session = simulation;
                    if (admitted != simulationAccount || session is null)
                    {
                        return "simulation_session_changed";
                    }
                }

                var (reason, value) = await session.MechanicAsync(command).ConfigureAwait(false);
                mechanic = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        return (result, mechanic);
    }

    /// <summary>
    /// Track work query; the snapshot remains null unless the session call completes.
    /// </summary>
    internal async Task<(UserAccountResult Result, SimulationTrackWorkSnapshot? TrackWork)> SimulationTrackWorkAsync(
        SimulationTrackWorkCommand command,
        OperatorAccountOwner owner,
        CancellationToken cancellationToken)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(false, account, "auth_required"), null);
        }

        SimulationTrackWorkSnapshot? trackWork = null;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async admitted =>
            {
                OrganizationSimulationSession? session;
                lock (accountGate)
                {
                    session = simulation;
                    if (admitted != simulationAccount || session is null)
                    {
                        return "simulation_session_changed";
                    }
                }

                var (reason, value) = await session.TrackWorkAsync(command).ConfigureAwait(false);
                trackWork = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        return (result, trackWork);
    }

    /// <summary>
    /// Usage query, the last of the snapshot-returning wrappers that repeat the shared pattern
    /// inline.
    /// </summary>
    internal async Task<(UserAccountResult Result, SimulationUsageSnapshot? Usage)> SimulationUsageAsync(
        SimulationUsageCommand command,
        OperatorAccountOwner owner,
        CancellationToken cancellationToken)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(false, account, "auth_required"), null);
        }

        SimulationUsageSnapshot? usage = null;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async admitted =>
            {
                OrganizationSimulationSession? session;
                lock (accountGate)
                {
                    session = simulation;
                    if (admitted != simulationAccount || session is null)
                    {
                        return "simulation_session_changed";
                    }
                }

                var (reason, value) = await session.UsageAsync(command).ConfigureAwait(false);
                usage = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        return (result, usage);
    }

    /// <summary>
    /// Adopts the captured layout for its organization, registers every consist with the desktop
    /// host, then writes train block placements inside an organization operation. Returns a reason
    /// string, or "OK" when the writer accepts the receipt.
    /// </summary>
    /// <summary>
    /// A simulation command that answers only a reason: run as an organization operation against
    /// the session opened for the admitted account.
    /// </summary>
    private Task<UserAccountResult> RunSimulationCommandAsync(
        OperatorAccountOwner owner,
        Func<OrganizationSimulationSession, Task<string?>> command,
        CancellationToken cancellationToken)
    {
        // This method is not `async`: the early failure is wrapped with `Task.FromResult`, and
        // otherwise the organization operation's task is returned directly.
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organizationId)
        {
            // Same refusal as the query methods, returned as an already completed task so no
            // organization operation is entered.
            return Task.FromResult(new UserAccountResult(false, account, "auth_required"));
        }

        // The supplied delegate receives only a session that passed the account check, so callers
        // never see the null or stale case.
        return owner.RunOrganizationOperationAsync(
            organizationId,
            async admitted =>
            {
                OrganizationSimulationSession? session;
                lock (accountGate)
                {
                    session = simulation;
                    if (admitted != simulationAccount || session is null)
                    {
                        return "simulation_session_changed";
                    }
                }

                // The command's reason string is handed back unchanged, and it may be null as the
                // delegate type allows.
                return await command(session).ConfigureAwait(false);
            },
            cancellationToken,
            account,
            null);
    }

    /// <summary>
    /// Rule commands carry no snapshot, so only the shared wrapper's result is returned, and the
    /// session call receives no cancellation token.
    /// </summary>
    internal Task<UserAccountResult> RuleSimulationAsync(
        OperatorAccountOwner owner,
        SimulationRuleCommand command,
        CancellationToken cancellationToken) =>
        RunSimulationCommandAsync(owner, session => session.RuleAsync(command), cancellationToken);

    /// <summary>
    /// Unlike `RuleSimulationAsync`, the schedule command also passes the caller's token into the
    /// session call.
    /// </summary>
    internal Task<UserAccountResult> ScheduleSimulationAsync(
        OperatorAccountOwner owner,
        SimulationScheduleCommand command,
        CancellationToken cancellationToken) =>
        RunSimulationCommandAsync(
            owner, session => session.CommandScheduleAsync(command, cancellationToken), cancellationToken);

    /// <summary>
    /// An operations command goes to the simulation session opened for the admitted account; the
    /// freight board it leaves comes back with the result.
    /// </summary>
    internal async Task<(UserAccountResult Result, SimulationFreightSnapshot? Freight)> OperationsAsync(
        OperatorAccountOwner owner,
        SimulationOperationsCommand command,
        UserAccountSnapshot requestAccount,
        CancellationToken cancellationToken)
    {
        // Authorization is checked before the account comparison, so an unauthorized account
        // answers "auth_required" even when it also differs from `requestAccount`.
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(false, account, "auth_required"), null);
        }

        // The request was made against `requestAccount`; if the owner's current snapshot compares
        // unequal to it, the command is rejected with "auth_account_changed" instead of running
        // for a different account state.
        if (account != requestAccount)
        {
            return (new UserAccountResult(false, account, "auth_account_changed"), null);
        }

        // A one-element array serves as an out slot because the callback is a separate method and
        // async methods cannot take `ref` or `out` parameters; slot 0 starts as null.
        var freight = new SimulationFreightSnapshot?[1];
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            admitted => SimulationOperationAsync(admitted, command, freight),
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        // Slot 0 is read only after the operation completes, so it holds whatever freight board
        // was stored there, or null if nothing was.
        return (result, freight[0]);
    }

}
