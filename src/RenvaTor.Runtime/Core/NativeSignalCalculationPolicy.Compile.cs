using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativeSignalCalculationPolicy
{
    /// <summary>
    /// The only policy schema this reader understands.
    /// </summary>
    internal const int SupportedVersion = 1;

    /// <summary>
    /// Reads one policy document strictly: every object must carry exactly its listed fields, each
    /// expression is compiled and type-checked against its stage, and any fault refuses the whole
    /// policy with an <see cref="InvalidDataException"/>. PolicySha256 is the hash of the bytes
    /// given, so a caller that wants a layout-independent hash passes normalized bytes. A null
    /// source hash reads as empty; <see cref="WithSource"/> attaches the real one later.
    /// </summary>
    static NativeSignalCalculationPolicy Compile(ReadOnlySpan<byte> json, string sourceKind, string? sha256)
    {
        if (string.IsNullOrWhiteSpace(sourceKind)) throw Invalid("signal_policy_invalid");
        if (json.IsEmpty) throw Invalid("signal_policy_invalid");
        // The size cap is checked on the raw bytes before any parsing.
        if (json.Length > MaximumPolicyBytes) throw Invalid("signal_policy_limit");
        var bytes = json.ToArray();
        JsonDocument document;
        try
        {
            // Comments and trailing commas are refused (the defaults), and the nesting needed is
            // root, progression, rankTerms, row: eight levels leave room without allowing deep
            // input.
            document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
        }
        catch (JsonException exception)
        {
            throw Invalid("signal_policy_invalid", exception);
        }
        using (document)
        {
            var root = document.RootElement;
            RequireFields(root, RootFields);
            var version = RequireVersion(RuntimeDefinitionJson.Field(root, "version"));
            var id = RequireToken(root, "id");

            var checkRows = RequireArray(RuntimeDefinitionJson.Field(root, "baseChecks"), 0, MaximumBaseChecks);
            var checks = ImmutableArray.CreateBuilder<Check>(checkRows.Count);
            var checkIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in checkRows)
            {
                RequireFields(row, CheckFields);
                var checkId = UniqueToken(row, checkIds);
                var when = CompileExpression(ExpressionText(row, "when"), NativeSignalPolicyVocabulary.Base, "boolean");
                checks.Add(new Check(checkId, when, RequireReason(row, "reason"), RequireBoolean(row, "safetyOverride")));
            }

            var progression = RuntimeDefinitionJson.Field(root, "progression");
            RequireFields(progression, ProgressionFields);
            var applicableWhen = CompileExpression(ExpressionText(progression, "applicableWhen"),
                NativeSignalPolicyVocabulary.Progression, "boolean");
            var rankRows = RequireArray(RuntimeDefinitionJson.Field(progression, "rankTerms"), 0, MaximumRankTerms);
            var rankTerms = ImmutableArray.CreateBuilder<RankTerm>(rankRows.Count);
            var rankIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rankRows)
            {
                RequireFields(row, RankFields);
                var termId = UniqueToken(row, rankIds);
                var when = CompileExpression(ExpressionText(row, "when"), NativeSignalPolicyVocabulary.Progression, "boolean");
                var value = CompileExpression(ExpressionText(row, "valueExpression"), NativeSignalPolicyVocabulary.Progression, "number");
                rankTerms.Add(new RankTerm(termId, when, value));
            }

            // At least one speed row is required: with none, every resolution would refuse.
            var speedRows = RequireArray(RuntimeDefinitionJson.Field(root, "divergingSpeedClasses"), 1, MaximumSpeedRows);
            var speeds = ImmutableArray.CreateBuilder<SpeedRow>(speedRows.Count);
            var speedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in speedRows)
            {
                RequireFields(row, SpeedFields);
                var rowId = UniqueToken(row, speedIds);
                var when = CompileExpression(ExpressionText(row, "when"), NativeSignalPolicyVocabulary.Speed, "boolean");
                // The field must be present; an explicit null is read, but refused here, because a
                // matching row must name the speed class that ResolveDivergingSpeed returns.
                var result = OptionalResult(row, "result") ?? throw Invalid("signal_policy_invalid");
                speeds.Add(new SpeedRow(rowId, when, result));
            }

            var policySha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
            return new NativeSignalCalculationPolicy(id, version, policySha256, sourceKind, sha256 ?? "",
                checks.ToImmutable(), applicableWhen, rankTerms.ToImmutable(), speeds.ToImmutable());
        }
    }

    static int RequireVersion(JsonElement field)
    {
        // A number that is not a whole Int32 (2.5, 3000000000) or a string "1" is malformed; a
        // well-formed other number is a schema this reader does not know.
        if (field.ValueKind != JsonValueKind.Number || !field.TryGetInt32(out var version) || version <= 0)
            throw Invalid("signal_policy_invalid");
        if (version != SupportedVersion) throw Invalid("signal_policy_unsupported");
        return version;
    }

    static List<JsonElement> RequireArray(JsonElement field, int minimum, int maximum)
    {
        if (field.ValueKind != JsonValueKind.Array) throw Invalid("signal_policy_invalid");
        var length = field.GetArrayLength();
        if (length > maximum) throw Invalid("signal_policy_limit");
        if (length < minimum) throw Invalid("signal_policy_invalid");
        return [.. field.EnumerateArray()];
    }

    /// <summary>
    /// Row ids are compared case-insensitively within their own list, like field names, so the
    /// evidence never shows two rows that differ only in case.
    /// </summary>
    static string UniqueToken(JsonElement row, HashSet<string> seen)
    {
        var id = RequireToken(row, "id");
        if (!seen.Add(id)) throw Invalid("signal_policy_invalid");
        return id;
    }

    static string ExpressionText(JsonElement row, string name)
    {
        var field = RuntimeDefinitionJson.Field(row, name);
        if (field.ValueKind != JsonValueKind.String) throw Invalid("signal_policy_invalid");
        return field.GetString()!;
    }

    static bool RequireBoolean(JsonElement row, string name)
    {
        var field = RuntimeDefinitionJson.Field(row, name);
        if (field.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid("signal_policy_invalid");
        return field.GetBoolean();
    }
}
