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
    /// Every relay method below follows the same shape. It checks that the account operates locally
    /// and has an authorized organization, then runs the session call as an organization operation.
    /// Any result other than "auth_required" comes from that operation.
    /// </summary>
    internal async Task<(UserAccountResult Result, TrainCompositionSnapshot? Composition)> SimulationCompositionAsync(
        SimulationCompositionCommand command,
        OperatorAccountOwner owner,
        CancellationToken cancellationToken)
    {
        var account = owner.Snapshot;
        // An account that is not local, or has no authorized organization, is rejected before any
        // operation is queued, so the simulation session is never reached.
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(false, account, "auth_required"), null);
        }

        // The snapshot is captured through the closure because the operation delegate can only
        // return a reason string. It stays null whenever the operation does not reach the session
        // call.
        TrainCompositionSnapshot? composition = null;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async admitted =>
            {
                OrganizationSimulationSession? session;
                // The admitted account is compared with simulationAccount under accountGate, so a
                // session swapped or torn down after admission is reported as
                // "simulation_session_changed" instead of receiving a command meant for an earlier
                // account.
                lock (accountGate)
                {
                    session = simulation;
                    if (admitted != simulationAccount || session is null)
                    {
                        return "simulation_session_changed";
                    }
                }

                // The session call is awaited outside the lock because C# does not allow await
                // inside a lock block. Only the session reference read under the lock is used
                // here.
                var (reason, value) = await session.CompositionAsync(command).ConfigureAwait(false);
                composition = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        return (result, composition);
    }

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

                var (reason, value) = await session.DiagramAsync(request).ConfigureAwait(false);
                diagram = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        return (result, diagram);
    }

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

                var (reason, value) = await session.FormationAsync(command).ConfigureAwait(false);
                formation = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        return (result, formation);
    }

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

                var (reason, value) = await session.IndustryAsync(command).ConfigureAwait(false);
                industry = value;
                return reason;
            },
            cancellationToken,
            account,
            null).ConfigureAwait(false);
        return (result, industry);
    }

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
    async ValueTask<string> WriteNativePhysicalStartupAsync(
        OrganizationRuntimeLayoutCapture captured,
        NativePhysicalStartupOwner owner)
    {
        var accountOwner = accounts;
        if (accountOwner is null)
        {
            return "account_owner_missing";
        }

        Dictionary<Guid, string> names;
        try
        {
            names = owner.BlockNames(captured.Runtime);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or JsonException)
        {
            return "layout_asset_invalid";
        }

        var snapshot = NativePhysicalStartupAuthority.Apply(
            captured.Runtime.Layout,
            captured.Runtime.Composition.Snapshot,
            owner.Target);
        // The returned map is keyed by train id and holds the train operation id assigned by the
        // host. Both the failure paths that return null and the default return surface below as
        // "session_changed".
        var adopted = await accountOwner.RunLocalOperationAsync(async nextSessionId =>
        {
            var account = accountOwner.Snapshot;
            var admitted = account.Roster?.Organizations.ToImmutableDictionary(
                row => row.OrganizationId,
                row => row);
            // Adoption needs a signed-in principal, and the snapshot's organization must be on the
            // account roster. If either check fails, or Adopt refuses, nothing is registered and
            // owner.Clear is not called.
            if (account.Principal is not { } principal
                || admitted is null
                || !admitted.TryGetValue(snapshot.Evidence.OrganizationId, out var organization)
                || !owner.Adopt(
                    snapshot.Evidence.OrganizationId,
                    principal.CertificateSha256,
                    nextSessionId,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    organization.DisplayName,
                    account.LoadedAtUnixMilliseconds))
            {
                return default(Dictionary<Guid, string>);
            }

            var trains = new Dictionary<Guid, string>();
            // Ordering by ConsistId makes registration order repeatable across runs for the same
            // layout.
            foreach (var consist in snapshot.World.Consists.OrderBy(row => row.Consist.ConsistId))
            {
                var trainFiles = snapshot.World.Trains.TryGetValue(
                    consist.Binding.Definition.TrainId,
                    out var train)
                    ? train.SourceLocations
                    : [];
                // A consist and its train may carry at most 10 source locations between them. For
                // example, a train with 4 leaves room for 6 on the consist, so 7 fails. Any
                // failure clears the whole adoption rather than keeping a partial set.
                if (consist.SourceLocations.Count > 10 - trainFiles.Count)
                {
                    owner.Clear(organization.OrganizationId);
                    return null;
                }

                var binding = ProductSoftwareConsistAdapter.EvidentBinding(
                    captured.Runtime.Organization.Organization);
                var definition = consist.Binding.Definition;
                // The consist name is clipped to 120 characters. A null result after clipping
                // falls back to "Unnamed consist".
                var request = new SodoPutSoftwareConsistRequest(
                    organization.OrganizationId,
                    new Uuid(consist.Consist.ConsistId.ToString()),
                    new Name(ClipPhysicalName(consist.Consist.ConsistName, 120) ?? "Unnamed consist"),
                    new CatalogGeneration(binding.Assets),
                    new Uuid(definition.EngineTrainId.ToString()),
                    new NonEmptySet<Uuid>(definition.CarTrainIds.Select(id => new Uuid(id.ToString()))),
                    new NonEmptySet<Uuid>([new Uuid(definition.TrainId.ToString())]));
                // CancellationToken.None is passed, so a save already under way is not abandoned
                // partway. A failed save clears the organization's adoption, just as the
                // source-location limit does.
                var saved = await accountOwner.DesktopHost
                    .StartNativeCompositionOperationAsync(request, CancellationToken.None)
                    .ConfigureAwait(false);
                if (saved is not SodoProtocolResult<SodoPutSoftwareConsistResponse>.Success saveResult)
                {
                    owner.Clear(organization.OrganizationId);
                    return null;
                }

                // A later consist bound to the same train overwrites the earlier operation id for
                // that train.
                trains[definition.TrainId] = saveResult.Value.Item.TrainOperationId.Value;
            }

            return trains;
        }, snapshot.Evidence.OrganizationId).ConfigureAwait(false);
        if (adopted is null)
        {
            return "session_changed";
        }

        // Blank or unknown block names become "Block". Several blocks can then share a label,
        // which is why sorting below breaks ties on the id.
        Func<Guid, string> block = id => names.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name)
            ? ClipPhysicalName(name)
            : "Block";
        var trainRows = snapshot.World.Consists
            .Select(row =>
            {
                var definition = row.Binding.Definition;
                var placement = snapshot.World.Trains.TryGetValue(definition.TrainId, out var train)
                    ? train.Placement
                    : null;
                // The cap of MaximumMeasurementUploadsPerPass is applied in placement order,
                // before sorting. Sorting then only reorders the kept blocks, case-insensitively
                // by name and then by id.
                var occupied = (placement?.OccupiedBlockIds ?? ImmutableArray<Guid>.Empty)
                    .Take(MaximumMeasurementUploadsPerPass)
                    .OrderBy(block, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(id => id)
                    .Select(id => new TrainPlacementBlockRow(id, block(id)))
                    .ToImmutableArray();
                // The forward flag is true only for a placement facing Forward, so a train with no
                // placement reports false. The last argument is true when the train is not moving.
                return new TrainPlacementTrainRow(
                    definition.TrainId,
                    ClipPhysicalName(definition.TrainName) ?? "Train",
                    placement?.CurrentBlockId,
                    placement is null ? null : block(placement.CurrentBlockId),
                    occupied,
                    placement?.Facing == RestoredTrainFacing.Forward,
                    !owner.PlacementFacts(definition.TrainId).Moving);
            })
            .ToImmutableArray();
        var written = await accountOwner.RunOrganizationOperationAsync(
            snapshot.Evidence.OrganizationId,
            async operationId =>
            {
                // An injected initializeAsync replaces InitializeAsync when set. The layout is
                // only written once the operation has been opened.
                var opened = initializeAsync is null
                    ? await InitializeAsync(operationId).ConfigureAwait(false)
                    : await initializeAsync(operationId).ConfigureAwait(false);
                if (!opened)
                {
                    return "organization_layout_operation_open";
                }

                var authority = accountOwner.Snapshot;
                var writer = new TrainPlacementLayoutWriter();
                // The writer receives the principal's certificate hash and owner.SessionId from
                // the adopted session. Trains missing from the adopted map resolve to their
                // default operation id.
                var receipt = await writer.WriteAsync(
                    captured.Runtime,
                    new TrainPlacementWrite(
                        snapshot.Evidence.OrganizationId,
                        authority.Principal!.CertificateSha256,
                        owner.SessionId,
                        CheckpointHost.GenerationUnder(captured.Organization, captured.Runtime, operationId),
                        trainId => adopted.GetValueOrDefault(trainId),
                        trainRows,
                        writer.PreviousReceipt(captured.Runtime),
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                    runtime => ValueTask.FromResult(GenerationCommit()),
                    query => accountOwner.QueryLocalAsync(() => ValueTask.FromResult(query(accountOwner.Snapshot))),
                    _ => ValueTask.FromResult<string?>(null),
                    authority,
                    isOpenOperationAdopted).ConfigureAwait(false);
                // A rejected receipt returns the writer's own reason, so callers see why the write
                // failed.
                return receipt.Accepted ? "OK" : receipt.Reason!;
            }).ConfigureAwait(false);
        return written;
    }
}
