/*
 * Parses the JSON spec of a marker-reached trigger into the marker GUID it watches, keeping the
 * authored text unchanged. The spec must be a JSON object holding exactly one property,
 * "markerId", whose value is a string parsing to a non-empty GUID. Any other shape, oversized
 * input or malformed JSON raises the same InvalidDataException reason.
 */
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeAutomationMarkerReachedTrigger
{
    internal const int SchemaVersion = 31;
    internal const int MaximumSpecBytes = 16 * 1024;
    internal const string TriggerKind = "MarkerReached";

    private NativeAutomationMarkerReachedTrigger(Guid markerId, string authoredJson)
    {
        MarkerId = markerId;
        AuthoredJson = authoredJson;
    }

    internal Guid MarkerId { get; }
    internal string AuthoredJson { get; }

    internal static NativeAutomationMarkerReachedTrigger Read(string specJson)
    {
        // Size is measured in UTF-8 bytes before parsing, so text over 16 KiB is rejected without
        // building a document.
        if (string.IsNullOrWhiteSpace(specJson) ||
            Encoding.UTF8.GetByteCount(specJson) > MaximumSpecBytes)
        {
            throw Invalid();
        }

        try
        {
            using var document = JsonDocument.Parse(specJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }

            Guid? markerId = null;
            var fields = 0;
            foreach (var property in root.EnumerateObject())
            {
                // The counter fails on the second property, so extra fields and a repeated
                // "markerId" key are both rejected; the name match is case-sensitive.
                fields++;
                if (fields != 1 ||
                    !property.Name.Equals("markerId", StringComparison.Ordinal) ||
                    property.Value.ValueKind != JsonValueKind.String ||
                    !Guid.TryParse(property.Value.GetString(), out var parsed) ||
                    parsed == Guid.Empty)
                {
                    throw Invalid();
                }

                markerId = parsed;
            }

            // This catches an empty object, where the loop never runs and no marker id is set.
            if (fields != 1 || !markerId.HasValue)
            {
                throw Invalid();
            }

            return new NativeAutomationMarkerReachedTrigger(markerId.Value, specJson);
        }
        catch (JsonException)
        {
            throw Invalid();
        }
    }

    private static InvalidDataException Invalid() =>
        new("automation_rule_trigger_invalid");
}
