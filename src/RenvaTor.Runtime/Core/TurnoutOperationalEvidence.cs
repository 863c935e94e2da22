/*
 * Defines turnout speed-rule provenance and action records, and computes the lowest capability
 * version (5, 6 or 7) that a rule expression plus its JSON parameters requires. The compiled
 * expression sets the starting version, parameters can only raise it, and any operating-class use
 * returns 7 at once.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeTurnoutMovementSourceProvenance(
    string Kind,
    long CatalogRevision,
    string SelectedCatalogDigest,
    string ImportedDigest);

internal sealed record NativeTurnoutSpeedAction(
    Guid RuleId,
    Guid? RulebookId,
    string RuleNumber,
    string Name,
    string TriggerType,
    string ActionType,
    string ActionParamsJson,
    decimal MaximumSpeedMph,
    string AuthoredReason,
    string SpeedClass,
    string Citation,
    string Edition,
    string Era,
    string Jurisdiction,
    NativeOperatingRuleEvidence Evidence,
    NativeTurnoutSpeedFacts Facts);

internal static class NativeTurnoutSpeedCapability
{
    /// <summary>
    /// Example: a plain expression with {"traversalScope":"DivergingRoute"} yields 6, while a null
    /// expression and empty parameters yield 5.
    /// </summary>
    internal static int Minimum(string expression, string parameters)
    {
        var parsedExpression = NativeRuleExpression.Compile(expression ?? "").Expression;
        if (parsedExpression?.UsesTurnoutOperatingClass == true) return 7;
        var version = parsedExpression?.UsesTurnoutGeometry == true ? 6 : 5;
        if (!string.IsNullOrWhiteSpace(parameters))
        {
            try
            {
                // Malformed JSON or nesting past depth 32 throws JsonException, which the empty
                // catch absorbs, keeping the expression-derived version.
                using var document = JsonDocument.Parse(parameters, new JsonDocumentOptions { MaxDepth = 32 });
                var root = document.RootElement;
                // Only top-level keys of an object root count, so arrays, scalars and nested keys
                // never raise the version.
                if (root.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in root.EnumerateObject())
                    {
                        if (property.Name == "speedByOperatingClassKmh") return 7;
                        // This loop only raises the version to 6, so a later key cannot undo an
                        // earlier match.
                        if (property.Name is "speedByFrogNumber" or "defaultMaxSpeedMph") version = 6;
                        if (property.Name == "traversalScope"
                            && property.Value.ValueKind == JsonValueKind.String
                            && property.Value.GetString() is "DivergingRoute" or "FacingPointDivergingRoute")
                            version = 6;
                    }
                }
            }
            catch (JsonException)
            {
            }
        }
        return version;
    }
}
