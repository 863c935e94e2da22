/*
 * Defines the contract for mechanic commands in a simulation session: the endpoint route, action
 * names, size and speed limits, the permitted work kinds and system areas, and a validator.
 * ValidCommand first rejects bad identifiers, counters and text, then branches on the action so
 * each action accepts only the fields it needs and must leave the others null. Text rules are
 * shared with the inspection protocol.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Pairs a work order and its locomotive with the operator recorded as owner; the snapshot carries
/// a list of these.
/// </summary>
public sealed record SimulationMechanicProtection(
    Guid WorkOrderId,
    Guid LocomotiveId,
    Guid OwnerOperatorId);

public static class SimulationMechanicProtocol
{
    public const string Path = "/api/v1/simulation-session/mechanic";
    public const string ReadAction = "read";
    public const string CreateAction = "create";
    public const string ClaimAction = "claim";
    public const string ReleaseAction = "release";
    public const string ProtectAction = "protect";
    public const string ReleaseProtectionAction = "release-protection";
    public const string DiagnoseAction = "diagnose";
    public const string RecordRepairAction = "record-repair";
    public const string TestAction = "test";
    public const string ReleaseToServiceAction = "release-to-service";
    public const int MaximumWorks = 32;
    public const int MaximumEvents = 512;
    public const int MaximumTextLength = 512;
    public const double MaximumRestrictedSpeedMph = 125;
    public static ImmutableArray<string> WorkKinds { get; } =
    [
        "corrective",
        "maintenance"
    ];
    public static ImmutableArray<string> SystemAreas { get; } =
    [
        "General",
        "PrimeMover",
        "Cooling",
        "Lubrication",
        "Fuel",
        "TractionElectrical",
        "AirBrakes",
        "RunningGear",
        "Boiler",
        "ValveGear"
    ];

    public static bool ValidCommand(SimulationMechanicCommand? command)
    {
        // These are shared guards: an id that is set must not be the empty Guid, and revision and
        // generation must not be negative. A null id or generation passes here and is checked per
        // action below.
        if (command is null || command.SessionId == Guid.Empty ||
            command.TrainId == Guid.Empty ||
            command.ExpectedRevision < 0 ||
            command.WorkOrderId == Guid.Empty ||
            command.LocomotiveId == Guid.Empty ||
            command.AssignmentGeneration < 0 ||
            command.Text is not null && !ValidText(command.Text))
            return false;
        // commonEmpty holds when neither release-to-service field is set, and noCreationFields
        // holds when none of the create-only fields is set.
        var commonEmpty = command.Serviceability is null &&
            command.MaximumSpeedMph is null;
        var noCreationFields = command.LocomotiveId is null &&
            command.WorkKind is null && command.SystemArea is null;
        // A read must be unconfirmed and carry nothing beyond the session, train and revision.
        if (command.Action == ReadAction)
            return command.WorkOrderId is null &&
                command.AssignmentGeneration is null &&
                noCreationFields && commonEmpty &&
                command.Text is null && command.Outcome is null &&
                !command.Confirmed;
        // Every action other than read needs confirmation and a target work order id.
        if (!command.Confirmed || command.WorkOrderId is null)
            return false;
        // Create is the only confirmed action without an assignment generation, and its kind and
        // area must be members of the lists above.
        if (command.Action == CreateAction)
            return command.AssignmentGeneration is null &&
                command.LocomotiveId is not null &&
                WorkKinds.Contains(command.WorkKind ?? "") &&
                SystemAreas.Contains(command.SystemArea ?? "") &&
                command.Text is not null &&
                command.Outcome is null && commonEmpty;
        // The remaining actions need the generation and must not repeat any create field.
        if (command.AssignmentGeneration is null || !noCreationFields)
            return false;
        if (command.Action is ClaimAction or ReleaseAction or
            ProtectAction or ReleaseProtectionAction)
            return command.Text is null && command.Outcome is null &&
                commonEmpty;
        if (command.Action is DiagnoseAction or RecordRepairAction)
            return command.Text is not null && command.Outcome is null &&
                commonEmpty;
        // A test needs notes and an outcome of exactly passed or failed.
        if (command.Action == TestAction)
            return command.Text is not null &&
                command.Outcome is "passed" or "failed" && commonEmpty;
        // Any unrecognised action string returns false here. Serviceable must omit the speed and
        // restricted must supply one: 40 passes, while 0, 130, NaN or infinity fail the finite,
        // above-zero, at-most-125 check.
        return command.Action == ReleaseToServiceAction &&
            command.Text is not null && command.Outcome is null &&
            (command.Serviceability == "serviceable" &&
             command.MaximumSpeedMph is null ||
             command.Serviceability == "restricted" &&
             command.MaximumSpeedMph is { } speed &&
             double.IsFinite(speed) && speed > 0 &&
             speed <= MaximumRestrictedSpeedMph);
    }

    public static bool ValidText(string text) =>
        SimulationInspectionProtocol.ValidText(text);
}
