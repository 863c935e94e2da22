using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// Surgical writer for the flags the Rule Builder authors on a Block —
/// <c>Rules.IsDarkTerritory</c> today, and the same shape for further flags when those
/// controls gain a UI. The flag is always written with an explicit value, never erased.
///
/// Targeting only the flag key leaves every sibling key of the Block blob untouched.
///
/// Shape handling: the host's Rules object may carry the key under either PascalCase or
/// camelCase, so the writer reuses whichever variant is already present and writes
/// camelCase for new keys. A malformed blob is replaced with an empty object, matching
/// the tolerant posture of the rest of this folder's readers.
/// </summary>
public static class BlockRulesWriter
{
    /// <summary>
    /// Returns the JSON blob for the host block with <c>Rules.IsDarkTerritory</c>
    /// authored. Always emits an explicit <c>true</c> or <c>false</c> — there is no
    /// path through this method that leaves the flag absent.
    /// </summary>
    public static string WithDarkTerritory(string? configJson, bool isDarkTerritory)
        => WithRuleFlag(configJson, "DarkTerritory", isDarkTerritory);

    /// <summary>
    /// Authors any flag on the host block's Rules object. Generic surface so the next
    /// Rule Builder toggle is a one-line caller rather than a new method family. Pass the
    /// flag name without its "Is" prefix; the writer reuses whichever key casing already
    /// lives in the Rules object.
    /// </summary>
    public static string WithRuleFlag(string? configJson, string flagName, bool value)
    {
        var root = ParseOrEmpty(configJson);

        // The Rules object may be missing entirely on a fresh host; create it empty so
        // the flag has a parent. An existing key keeps its casing; a new object is
        // written camelCase.
        const string ruleKey = "Rules";
        // When "Rules" is absent, the key falls back to "rules" in both remaining branches, so new
        // objects are written camelCase.
        var rulesKey = root.ContainsKey(ruleKey)
            ? ruleKey
            : root.ContainsKey("rules")
                ? "rules"
                : "rules";
        // A Rules key holding a non-object value is replaced, and whatever it held is discarded.
        if (root[rulesKey] is not JsonObject rules)
        {
            rules = new JsonObject();
            root[rulesKey] = rules;
        }

        // Keep the host's existing PascalCase key for that flag; otherwise write camelCase.
        var propertyKey = rules["Is" + flagName] is not null
            ? "Is" + flagName
            : "is" + flagName;
        // The JsonNode indexer assigns in place, so a flag already present keeps its position and
        // is overwritten. The value is written even when it is false.
        rules[propertyKey] = value;
        return root.ToJsonString(JsonOptions);
    }

    private static JsonObject ParseOrEmpty(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return new JsonObject();
        try
        {
            // A non-object root, such as an array or a number, is treated as empty and is lost on
            // write.
            return JsonNode.Parse(configJson) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    // Compact output: the host's Block blob is a one-liner.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
    };
}
