/*
 * Turns the native train-reversal rule's JSON parameter text into NativeTrainReversalParameters.
 * Read accepts only an object whose single property "reason" is a trimmed string of 1 to 512
 * characters with no control characters. Any other input raises an InvalidDataException carrying
 * the Invalid code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class NativeTrainReversalParameterCompiler
{
    internal const string Invalid = "train_reversal_rule_parameters_invalid";
    private const int MaximumJson = 2048;

    internal static NativeTrainReversalParameters Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumJson)
        {
            throw Refused();
        }

        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw Refused();
            }

            // JsonDocument keeps repeated property names, so TryAdd failing is how a duplicate
            // "reason" gets refused.
            var properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                if (!properties.TryAdd(property.Name, property.Value))
                {
                    throw Refused();
                }
            }

            // Removing "reason" and then requiring an empty map rejects extras, e.g.
            // {"reason":"x","note":"y"}.
            if (!properties.Remove("reason", out var reasonValue) || properties.Count != 0)
            {
                throw Refused();
            }

            if (reasonValue.ValueKind != JsonValueKind.String)
            {
                throw Refused();
            }

            var reason = reasonValue.GetString();
            // The trim check refuses " late" or "late ".
            if (reason is null || reason.Length is < 1 or > 512 || reason != reason.Trim()
                || reason.Any(char.IsControl))
            {
                throw Refused();
            }

            return new NativeTrainReversalParameters(reason);
        }
        catch (JsonException)
        {
            // Malformed JSON and nesting deeper than 8 levels end here.
            throw Refused();
        }
    }

    private static InvalidDataException Refused()
        => new(Invalid);
}
