/*
 * Converts control-lease facts into a rule-expression context with a "lease" record (path, grant,
 * roleCode) and a "train" record (id, name), stamped with the operating time.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeControlLeaseFacts(Guid? TrainId, string? TrainName, string Path, string Grant, string RoleCode)
{
    internal NativeRuleExpressionContext ToContext(DateTimeOffset operatingTimeUtc)
    {
        // Field names are matched case-insensitively, so "roleCode" and "ROLECODE" reach the same
        // value.
        var lease = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["path"] = NativeRuleExpressionValue.String(Path),
            ["grant"] = NativeRuleExpressionValue.String(Grant),
            ["roleCode"] = NativeRuleExpressionValue.String(RoleCode)
        };
        var train = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = TrainId is {} id ? NativeRuleExpressionValue.String(id.ToString("D")) : NativeRuleExpressionValue.Null,
            ["name"] = TrainName is null ? NativeRuleExpressionValue.Null : NativeRuleExpressionValue.String(TrainName)
        };
        return NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record([
            new("lease", NativeRuleExpressionValue.Record(lease)),
            new("train", NativeRuleExpressionValue.Record(train))]), operatingTimeUtc);
    }
}
