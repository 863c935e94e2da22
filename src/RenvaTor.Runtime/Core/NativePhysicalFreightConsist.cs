/*
 * Loads the stored history of freight set-out and pick-up reports from a JSON root and rejects it
 * unless every report is well-formed and consistent with the current freight state. A missing
 * field yields an empty schema-1 history for the freight's layout. Otherwise the element is
 * deserialized strictly, and any failed check throws the same InvalidDataException.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Core.Organizations;

internal sealed record NativePhysicalFreightMovementInput(ImmutableArray<NativeEnginelessTrain> Cuts, double? TrainLengthMm, Guid? CouplingCutId = null);
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativePhysicalFreightReport(Guid ReportId, Guid TrainId, long FreightRevision, long FormationRevision, Guid OperatorId, DateTimeOffset RecordedAtUtc, string Action, Guid CutId, PhysicalFreightPosition Front, ImmutableArray<Guid> CarIds, double LengthMm);
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativePhysicalFreightReportState(int SchemaVersion, Guid LayoutId, ImmutableArray<NativePhysicalFreightReport> Reports) {
    internal const int MaximumReports = 256;
    internal const string Field = "nativePhysicalFreightReports";
    internal static NativePhysicalFreightReportState Read(JsonElement root, NativeSimulationFreightState freight) {
        if (!root.TryGetProperty(Field, out var element)) return new NativePhysicalFreightReportState(1, freight.LayoutId, ImmutableArray<NativePhysicalFreightReport>.Empty);
        // Copies the shared protocol options, then refuses unknown JSON members and throws when a
        // constructor parameter is absent instead of defaulting it.
        var options = new System.Text.Json.JsonSerializerOptions(AccountProtocol.Json){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,RespectRequiredConstructorParameters=true};
        var value = System.Text.Json.JsonSerializer.Deserialize<NativePhysicalFreightReportState>(element, options) ?? throw new InvalidDataException("native_physical_freight_history_invalid");
        // A default ImmutableArray is checked before its Length is read, since reading Length on
        // it would throw.
        if(value.SchemaVersion!=1||value.LayoutId!=freight.LayoutId||value.Reports.IsDefault||value.Reports.Length>MaximumReports) throw new InvalidDataException("native_physical_freight_history_invalid");
        // Starting at 1 means the first report needs a freight revision of at least 2; revisions
        // 2, 5, 9 pass, while 2, 2 fails because each must strictly exceed the last.
        var ids=new HashSet<Guid>(); long previousRevision=1;
        // Timestamps must be UTC, car lists hold at most 512 distinct non-empty ids, and the
        // length must be finite, above zero and at most 1,000,000 mm.
        foreach(var report in value.Reports) if(report is null||report.ReportId==Guid.Empty||!ids.Add(report.ReportId)||report.TrainId==Guid.Empty||report.OperatorId==Guid.Empty||report.CutId==Guid.Empty||report.FreightRevision<=previousRevision||report.FreightRevision>freight.Revision||report.FormationRevision<=0||report.RecordedAtUtc==DateTimeOffset.MinValue||report.RecordedAtUtc.Offset!=TimeSpan.Zero||report.Action is not("setout-cars" or "pickup-cars")||report.Front is null||report.Front.EdgeId==Guid.Empty||!double.IsFinite(report.Front.OffsetMm)||report.Front.OffsetMm<0||report.CarIds.IsDefault||report.CarIds.Length>512||report.CarIds.Any(static id=>id==Guid.Empty)||report.CarIds.Distinct().Count()!=report.CarIds.Length||!double.IsFinite(report.LengthMm)||report.LengthMm is<=0 or>1000000) throw new InvalidDataException("native_physical_freight_history_invalid"); else previousRevision=report.FreightRevision;
        return value;
    }
}
