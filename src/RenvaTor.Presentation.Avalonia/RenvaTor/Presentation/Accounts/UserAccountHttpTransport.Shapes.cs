/*
 * Checks reply parts for a closed shape by binding each JsonElement to its contract record under
 * strict serializer options, and treats any binding exception or null result as a plain failure.
 * Binds is the core check. BindsRows applies it to every element of a length-capped array, and
 * each one-line Valid or Shape helper picks a record type and whether JSON null is accepted.
 * ValidationShape and the Exact wrappers check key sets through CompleteKnownObject instead of
 * binding.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// Closed-shape checks of reply parts that no piece spells out member by member: a part passes
/// when it binds to its contract record with strict numbers and no member the record lacks
/// (null where the part is optional), and rows are bounded.
/// </summary>
internal sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// Starts from the AccountProtocol.Json settings and tightens them. Under Strict, a number
    /// written as a quoted string fails. Under Disallow, a JSON member with no matching record
    /// property throws. Nesting deeper than 32 also throws. Binds catches all of these.
    /// </summary>
    private static readonly JsonSerializerOptions ShapeJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32,
    };

    private static bool Binds<T>(JsonElement value, bool nullable = true)
    {
        // Null is decided by the flag alone, with no deserialization. For example,
        // PhysicalFreightSnapshotShape passes false, so a JSON null freight snapshot fails, while
        // the other single-record helpers accept it.
        if (value.ValueKind == JsonValueKind.Null) return nullable;
        // The three catch clauses cover the errors binding can raise here, so callers get false
        // instead of an exception.
        try
        {
            // A non-null element that still binds to null also counts as a failure.
            return value.Deserialize<T>(ShapeJson) is not null;
        }
        catch (JsonException) { return false; }
        catch (NotSupportedException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// The length is checked before enumeration, so an array longer than the maximum fails without
    /// binding any row. Each row must be an object and binds with null disallowed. An empty array
    /// passes.
    /// </summary>
    private static bool BindsRows<T>(JsonElement value, int maximum = AutomationMaximumTreeExcerpt) =>
        value.ValueKind == JsonValueKind.Array && value.GetArrayLength() <= maximum &&
        value.EnumerateArray().All(row => row.ValueKind == JsonValueKind.Object && Binds<T>(row, false));

    /// <summary>
    /// The three Exact wrappers differ only in the context name they pass to CompleteKnownObject.
    /// </summary>
    private static bool ExactCabObject(JsonElement value, string[] names) =>
        CompleteKnownObject(value, names, nameof(ExactCabObject));

    private static bool ExactControlObject(JsonElement value, string[] names) =>
        CompleteKnownObject(value, names, nameof(ExactControlObject));

    private static bool ExactScheduleObject(JsonElement value, string[] names) =>
        CompleteKnownObject(value, names, nameof(ExactScheduleObject));

    /// <summary>An absent member passes; a present one must be of one of the kinds.</summary>
    private static bool Optional(JsonElement value, string name, params JsonValueKind[] kinds) =>
        !value.TryGetProperty(name, out var member) || Array.IndexOf(kinds, member.ValueKind) >= 0;

    /// <summary>The member is present and null or a whole number that is not negative.</summary>
    private static bool BaggageNullableInteger(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) &&
        (value.ValueKind == JsonValueKind.Null ||
         value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number >= 0);

    /// <summary>
    /// Accepts any JSON object. Its members are not inspected here.
    /// </summary>
    private static bool PhysicalCabInventory(JsonElement root) => root.ValueKind == JsonValueKind.Object;

    /// <summary>
    /// Each of these helpers differs only in its target record. Through Binds' default, a JSON null
    /// passes for all of them.
    /// </summary>
    private static bool ValidSerializedDispatcher(JsonElement value) => Binds<SimulationDispatcherStaffing>(value);
    private static bool ValidSerializedDispatcherRequests(JsonElement value) => BindsRows<SimulationDispatcherRequest>(value);
    private static bool ValidSerializedConductorJobs(JsonElement value) => BindsRows<SimulationConductorJobObservation>(value);
    private static bool ValidSerializedHostlerJobs(JsonElement value) => BindsRows<SimulationHostlerJobObservation>(value);
    /// <summary>
    /// The row helpers accept no null in place of the array, since BindsRows requires an array
    /// kind.
    /// </summary>
    private static bool ValidSerializedConductorStops(JsonElement value) => BindsRows<SimulationConductorStop>(value);
    private static bool ValidSerializedEngineerDuty(JsonElement row, JsonElement duty) =>
        Binds<SimulationEngineerDutyObservation>(duty);
    private static bool ValidSerializedBaggage(JsonElement value) => Binds<SimulationBaggageWork>(value);
    private static bool ValidSerializedManualSwitches(JsonElement value) => Binds<SimulationManualSwitchState>(value);
    private static bool ValidSerializedIndustry(JsonElement value) => Binds<SimulationIndustrySnapshot>(value);
    private static bool ValidSerializedMechanic(JsonElement value) => Binds<SimulationMechanicSnapshot>(value);
    private static bool ValidSerializedDiagram(JsonElement value) => Binds<SimulationDiagramSnapshot>(value);
    private static bool ValidSerializedOccupancy(JsonElement value) => Binds<SimulationOccupancySnapshot>(value);
    private static bool ValidSerializedAutomation(JsonElement value) => Binds<SimulationAutomationSnapshot>(value);
    private static bool RuleNotificationShape(JsonElement value) => Binds<RuleNotificationSnapshot>(value);
    private static bool CivilSpeedShape(JsonElement value) => Binds<CivilSpeedObservation>(value);
    private static bool PhysicalScheduleArrivalShape(JsonElement value) => Binds<PhysicalScheduleArrival>(value);
    private static bool PhysicalRestrictedReportShape(JsonElement value) => Binds<PhysicalRestrictedReport>(value);
    /// <summary>
    /// This is the only single-record helper here that rejects JSON null.
    /// </summary>
    private static bool PhysicalFreightSnapshotShape(JsonElement value) => Binds<PhysicalFreightSnapshot>(value, false);
    private static bool PhysicalCalibrationShape(JsonElement value) => Binds<PhysicalDynamicCalibrationObservation>(value);
    private static bool TrainSafetyNoticeShape(JsonElement value) => Binds<PhysicalControlSafetyNotice>(value);
    private static bool KnownTrainPositionShape(JsonElement value) => Binds<PhysicalControlKnownPosition>(value);
    private static bool TrainLapShape(JsonElement value) => Binds<TrainLapObservation>(value);
    private static bool PhysicalRestrictedShape(JsonElement value) => Binds<PhysicalRestrictedSnapshot>(value);
    /// <summary>
    /// The explicit Object check plus the non-null bind means null, arrays and scalars all fail.
    /// </summary>
    private static bool ValidLocomotiveBrakingObservationShape(JsonElement value) =>
        value.ValueKind == JsonValueKind.Object && Binds<LocomotiveBrakingObservationSummary>(value, false);

    /// <summary>Rows of one array member, each the closed object of the listed names.</summary>
    private readonly struct ValidationShape(JsonElement owner)
    {
        /// <summary>
        /// A missing member, a non-array value or more than AutomationMaximumTreeExcerpt rows
        /// fails. Each row must contain every required name and no name outside the required and
        /// optional lists.
        /// </summary>
        public bool All(string name, string[] required, string[] optional) =>
            owner.TryGetProperty(name, out var rows) && rows.ValueKind == JsonValueKind.Array &&
            rows.GetArrayLength() <= AutomationMaximumTreeExcerpt &&
            rows.EnumerateArray().All(row => CompleteKnownObject(row, required, optional, nameof(ValidationShape)));
    }

    /// <summary>
    /// Only null is rejected. The snapshot's structure is judged earlier by the raw
    /// ValidSerializedAutomation bind.
    /// </summary>
    private static bool ValidAutomationSnapshot(SimulationAutomationSnapshot value) => value is not null;

    /// <summary>
    /// An operating-session snapshot: a revision that is not negative, jobs present and bounded,
    /// each job naming itself once and the train it moves.
    /// </summary>
    private static bool ValidOperationsSnapshot(SimulationOperationsSnapshot operations, SimulationSessionSnapshot value) =>
        operations.Revision >= 0 && !operations.Jobs.IsDefault &&
        operations.Jobs.Length <= AutomationMaximumDecisions &&
        operations.Jobs.All(job => job is not null && job.JobId != Guid.Empty && job.TrainId != Guid.Empty) &&
        operations.Jobs.Select(job => job.JobId).Distinct().Count() == operations.Jobs.Length;
}
