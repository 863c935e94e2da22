/*
 * Validates a speed-warning rule's parameter JSON and compiles it into
 * NativeSpeedWarningParameters, beside an outcome record that carries those parameters with rule
 * identity and evidence. Read first requires one of two trigger/action pairs. It then walks the
 * root object's properties once, rejecting any that are unknown, repeated or not allowed for that
 * pair. Every rejection, including a JSON parse failure, surfaces as the same InvalidDataException
 * message.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeSpeedWarningOutcome(
    Guid RuleId,
    Guid? RulebookId,
    Guid? OverrideId,
    string RuleNumber,
    string Name,
    string TriggerType,
    string ActionType,
    string ActionParamsJson,
    string SourceDigest,
    string SourceCitation,
    bool? Matched,
    string? Unresolved,
    NativeSpeedWarningParameters Parameters,
    ImmutableArray<NativeOperatingRuleEvidence> Evidence);

internal static class NativeSpeedWarningParameterCompiler
{
    internal static NativeSpeedWarningParameters Read(string trigger, string action, string json)
    {
        // Only these two pairs are accepted, and the property checks below depend on which one
        // matched.
        var commandWarning = trigger == "TrainSpeedChanged" && action == "Warn";
        var overspeed = trigger == "SpeedThresholdCrossed" && action == "WarnOverspeed";
        // The 4096 limit equals MaximumParameterJsonLength, so longer or blank input is refused
        // before parsing.
        if ((!commandWarning && !overspeed) || string.IsNullOrWhiteSpace(json) || json.Length > 4096)
        {
            throw Invalid();
        }
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Invalid();
            var names = new HashSet<string>(StringComparer.Ordinal);
            var seenLimit = false;
            decimal? margin = null;
            string? reason = null, severity = null, remediation = null;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // JsonDocument accepts repeated keys, so duplicates are caught here with an
                // ordinal set.
                if (!names.Add(property.Name)) throw Invalid();
                switch (property.Name)
                {
                    case "useBlockSpeedLimit":
                        if (!commandWarning || property.Value.ValueKind != JsonValueKind.True) throw Invalid();
                        seenLimit = true;
                        break;
                    case "marginMph":
                        if (!commandWarning || property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetDecimal(out var value) || value < 0m) throw Invalid();
                        margin = value;
                        break;
                    case "reason": reason = Text(property.Value); break;
                    // An explicit null leaves severity unset; any other value must be text of at
                    // most 64 characters.
                    case "severity": severity = property.Value.ValueKind == JsonValueKind.Null ? null : Text(property.Value, NativeSpeedWarningParameters.MaximumSeverityLength); break;
                    case "remediation":
                        if (!overspeed) throw Invalid();
                        remediation = Text(property.Value);
                        if (remediation != "ReduceToLimit") throw Invalid();
                        break;
                    default:
                        throw Invalid();
                }
            }
            // A command warning needs exactly one of useBlockSpeedLimit and marginMph: with both,
            // true == true rejects, and with neither, false == false rejects. An overspeed rule
            // must name a remediation.
            if (reason is null || commandWarning && seenLimit == margin.HasValue || overspeed && remediation is null) throw Invalid();
            return new NativeSpeedWarningParameters(seenLimit, margin, reason, severity, remediation);
        }
        catch (JsonException) { throw Invalid(); }
    }
    private static string Text(JsonElement value, int maximum = 512)
    {
        string? text;
        // The value must be a non-empty string within the limit, with no surrounding whitespace or
        // control characters; for example, " Slow" fails the Trim comparison.
        if (value.ValueKind != JsonValueKind.String || (text = value.GetString()) is not { Length: >= 1 } || text.Length > maximum || text != text.Trim() || text.Any(char.IsControl)) throw Invalid();
        return text;
    }
    private static InvalidDataException Invalid() => new("speed_warning_rule_parameters_unsupported");
}

public sealed record NativeSpeedWarningParameters(
    bool UseBlockSpeedLimit,
    decimal? MarginMph,
    string Reason,
    string? Severity,
    string? Remediation)
{
    public const int MaximumParameterJsonLength = 4096;
    public const int MaximumSeverityLength = 64;
}
