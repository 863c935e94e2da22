/*
 * Parses a JSON trigger spec of the exact form {"eventTypes": [...]} into an immutable list of
 * event-type strings, then answers whether a given event type is one of them. Read validates the
 * size, shape and contents of the spec, and every rejection, including malformed JSON, surfaces as
 * the same InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

// Bounded exact NativeEvent trigger contract.
internal sealed class NativeAutomationEventTrigger
{
    internal const int MaximumEventTypes = 64, MaximumEventTypeChars = 160;
    internal const int MaximumSpecBytes = 16 * 1024;

    internal ImmutableArray<string> EventTypes { get; }
    internal string AuthoredJson { get; }
    private NativeAutomationEventTrigger(ImmutableArray<string> eventTypes, string authored)
    { EventTypes = eventTypes; AuthoredJson = authored; }

    /// <summary>
    /// Null never matches. Otherwise the comparison is exact and case-sensitive, so "Open" does not
    /// match "open".
    /// </summary>
    internal bool Matches(string eventType) => eventType is not null
        && EventTypes.Contains(eventType, StringComparer.Ordinal);

    internal static NativeAutomationEventTrigger Read(string specJson)
    {
        // The length is checked in string characters before any parsing is attempted.
        if (string.IsNullOrWhiteSpace(specJson) || specJson.Length > MaximumSpecBytes) throw Invalid();
        try
        {
            using var document = JsonDocument.Parse(specJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw Invalid();
            var members = 0;
            JsonElement eventTypes = default;
            foreach (var member in root.EnumerateObject())
            {
                members++;
                // A second member fails on its own turn, whatever its name, so a repeated
                // "eventTypes" key is also rejected.
                if (members != 1 || !member.Name.Equals("eventTypes", StringComparison.Ordinal)) throw Invalid();
                eventTypes = member.Value;
            }
            if (members != 1 || eventTypes.ValueKind != JsonValueKind.Array) throw Invalid();
            var count = eventTypes.GetArrayLength();
            if (count is < 1 or > MaximumEventTypes) throw Invalid();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var builder = ImmutableArray.CreateBuilder<string>(count);
            foreach (var item in eventTypes.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String) throw Invalid();
                var value = item.GetString();
                // For example, ["a","a"] fails here because the second "a" is already in the seen
                // set.
                if (value is null || value.Length is < 1 or > MaximumEventTypeChars ||
                    value.Any(char.IsControl) || !seen.Add(value)) throw Invalid();
                builder.Add(value);
            }
            // The builder was sized to the array length and receives exactly one entry per item,
            // which MoveToImmutable requires.
            return new NativeAutomationEventTrigger(builder.MoveToImmutable(), specJson);
        }
        catch (JsonException) { throw Invalid(); }
    }
    private static InvalidDataException Invalid() => new("automation_rule_trigger_invalid");
}
