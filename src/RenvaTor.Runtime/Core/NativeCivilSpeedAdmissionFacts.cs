/*
 * Holds the facts about one train and one civil speed element, checks that they hang together, and
 * turns them into a nested record for rule expressions. Refusal gives a reason code, or null when
 * the facts can be used. ToContext builds train, civil and command records and stamps the context
 * with the given time.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using NCrontab;
using System.Security.Principal;

namespace RenvaTor.Runtime.Core
{
internal sealed record NativeCivilSpeedAdmissionFacts(Guid TrainId, Guid ElementId, NativeCivilSpeedElementKind ElementKind, NativeCivilSpeedScopeRelation Relation,
    decimal? AuthoredMaximumSpeedMph, decimal? ProjectedSpeedMph = null, string? ProjectionProvenance = null, NativeCivilProjectionPhase Phase = NativeCivilProjectionPhase.Requested,
    int? FraTrackClass = null, NativeTrainType TrainType = NativeTrainType.Unknown, bool TrackSpeedUnavailable = false, decimal? TrainMaxSpeedMph = null, string? TrainMaxSpeedVehicle = null)
{
    internal string? Refusal()
    {
        // Any broken rule gives the invalid code. The rules: both ids are non-empty, every enum
        // value is defined, and the track class is 1 to 5. Speeds may not be negative. A projected
        // speed and its provenance come together or not at all, so a speed of 40 with no
        // provenance fails. Provenance is 1 to 128 characters with no outer whitespace or control
        // characters. A train maximum speed must be above zero and paired with a vehicle of 1 to
        // 512 characters.
        if (TrainId == Guid.Empty || ElementId == Guid.Empty || !Enum.IsDefined(ElementKind) || !Enum.IsDefined(Relation) || !Enum.IsDefined(Phase) || !Enum.IsDefined(TrainType) || (FraTrackClass is { } basis && basis is < 1 or > 5)
            || AuthoredMaximumSpeedMph is < 0m || ProjectedSpeedMph is < 0m || (ProjectedSpeedMph is null) != (ProjectionProvenance is null)
            || (ProjectionProvenance is { } p && (p.Length is < 1 or > 128 || p != p.Trim() || p.Any(char.IsControl))) || TrainMaxSpeedMph is <= 0m || (TrainMaxSpeedMph is null) != (TrainMaxSpeedVehicle is null)
            || (TrainMaxSpeedVehicle is { } v && (v.Length is < 1 or > 512 || v.Any(char.IsControl)))) return "civil_speed_rule_facts_invalid";
        // This is checked only after the facts pass, so invalid facts take priority over missing
        // track speed.
        return TrackSpeedUnavailable ? "civil_speed_track_speed_unavailable" : null;
    }

    internal NativeRuleExpressionContext ToContext(DateTimeOffset at)
    {
        // The phase is always present. The optional command keys are left out when absent, not set
        // to Null, unlike the train and civil fields.
        var command = new Dictionary<string, NativeRuleExpressionValue> { ["phase"] = NativeRuleExpressionValue.String(Phase.ToString()) };
        if (ProjectedSpeedMph is { } speed) command["projectedSpeedMph"] = NativeRuleExpressionValue.Number(speed);
        if (ProjectionProvenance is { } provenance) command["speedProvenance"] = NativeRuleExpressionValue.String(provenance);
        return NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record([
            new("train", NativeRuleExpressionValue.Record([
                new("id", NativeRuleExpressionValue.String(TrainId.ToString("D"))),
                new("type", NativeRuleExpressionValue.String(TrainType.ToString())),
                new("maxSpeedMph", Number(TrainMaxSpeedMph)),
                new("maxSpeedVehicle", TrainMaxSpeedVehicle is not null ? NativeRuleExpressionValue.String(TrainMaxSpeedVehicle) : NativeRuleExpressionValue.Null)])),
            new("civil", NativeRuleExpressionValue.Record([
                new("id", NativeRuleExpressionValue.String(ElementId.ToString("D"))),
                new("kind", NativeRuleExpressionValue.String(ElementKind.ToString())),
                new("relation", NativeRuleExpressionValue.String(Relation.ToString())),
                new("speedLimitMph", Number(AuthoredMaximumSpeedMph)),
                new("fraTrackClass", FraTrackClass is { } basis ? NativeRuleExpressionValue.Number(basis) : NativeRuleExpressionValue.Null)])),
            new("command", NativeRuleExpressionValue.Record(command))]), at);
    }
    /// <summary>
    /// Missing values become Null, so the train and civil records keep the same keys.
    /// </summary>
    private static NativeRuleExpressionValue Number(decimal? value) => value is { } number ? NativeRuleExpressionValue.Number(number) : NativeRuleExpressionValue.Null;
}
}
