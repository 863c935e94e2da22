/*
 * Collects the JSON configuration texts that apply to one layout block and inspects or edits the
 * marker list inside them. A block's sources are its layout node's config followed by every panel
 * cell bound to it. The marker list sits under "blockBehavior" when a governed wrapper is present
 * and at the root otherwise. Editing works on the raw UTF-8 bytes: a forward reader records byte
 * ranges to cut, and the result copies everything else unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class BlockMarkerSources
{
    internal const string NodeArtifactPath = "layout/layout.json";
    internal const string PanelArtifactPath = "config/panels.json";

    /// <summary>
    /// Lists the node source first, with null panel and cell ids, then each bound cell, ordered by
    /// panel id and then cell id so the order is the same on every call.
    /// </summary>
    internal static ImmutableArray<Source> For(LayoutRuntimeDefinition layout, Guid blockId)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Single throws if no node, or more than one, has this id.
        var node = layout.Nodes.Single(row => row.Id == blockId);
        var sources = new List<Source>
        {
            new(NodeArtifactPath, null, null, node.ConfigJson)
        };
        sources.AddRange((from panel in layout.PanelDocument.TopologyPanels
                          from cell in panel.Cells
                          where cell.GraphNodeId == blockId
                          orderby panel.PanelId, cell.CellId
                          select new Source(PanelArtifactPath, panel.PanelId, cell.CellId, cell.ConfigJson)));
        return [.. sources];
    }

    internal static JsonElement Markers(JsonElement configuration)
    {
        // A configuration whose governed root cannot be resolved is an error here rather than an
        // empty marker list.
        var root = BlockGovernedConfiguration.Root(configuration)
            ?? throw new InvalidDataException("block_marker_configuration_invalid");
        return RuntimeDefinitionJson.Field(root, "markers");
    }

    internal static bool HasMarkers(LayoutRuntimeDefinition layout, Guid blockId)
    {
        // Blank configs are skipped, so a block whose configs are all blank reports no markers.
        foreach (var source in For(layout, blockId).Where(row => !string.IsNullOrWhiteSpace(row.ConfigJson)))
        {
            try
            {
                var markers = Markers(RuntimeDefinitionJson.Parse(
                    Encoding.UTF8.GetBytes(source.ConfigJson!), 16777216));
                // Anything defined other than an empty array counts as markers, including a
                // non-array value.
                if (markers.ValueKind is not JsonValueKind.Undefined
                    && (markers.ValueKind is not JsonValueKind.Array || markers.GetArrayLength() != 0))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException)
            {
                // A config that fails to parse or resolve counts as having markers, so the answer
                // leans towards true.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes the named members (case-insensitive) from each object in the marker array and
    /// returns the edited bytes, or null when the shape doesn't match, nothing was removed or
    /// parsing fails.
    /// </summary>
    internal static byte[]? WithoutMarkerMembers(byte[] configuration, IReadOnlyCollection<string> members)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(members);
        try
        {
            using var document = JsonDocument.Parse(configuration);
            var kind = BlockGovernedConfiguration.Governed(document.RootElement, out _);
            if (kind == BlockGovernedConfigurationKind.Invalid)
            {
                return null;
            }

            var reader = new Utf8JsonReader(configuration, new JsonReaderOptions
            {
                CommentHandling = JsonCommentHandling.Skip
            });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return null;
            }
            // With Present the array is looked up inside "blockBehavior"; otherwise it is looked
            // up at the root.
            if (kind == BlockGovernedConfigurationKind.Present
                && !MoveToPropertyValue(ref reader, "blockBehavior", JsonTokenType.StartObject))
            {
                return null;
            }

            if (!MoveToPropertyValue(ref reader, "markers", JsonTokenType.StartArray))
            {
                return null;
            }

            var ranges = new List<(int Start, int End)>();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                // Non-object array items are skipped whole and left in place.
                if (reader.TokenType != JsonTokenType.StartObject)
                {
                    reader.Skip();
                    continue;
                }

                var properties = new List<(int Start, int End, bool Selected)>();
                while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                {
                    // Each entry records the byte span from the name's opening quote to the end of
                    // its value, without the separating comma.
                    var start = (int)reader.TokenStartIndex;
                    var name = reader.GetString();
                    reader.Read();
                    reader.Skip();
                    properties.Add((start, (int)reader.BytesConsumed,
                        name is not null && members.Contains(name, StringComparer.OrdinalIgnoreCase)));
                }

                for (var index = 0; index < properties.Count; index++)
                {
                    if (properties[index].Selected)
                    {
                        // The cut takes a comma with it. For {"a":1,"b":2} removing b, a is the
                        // earlier kept member, so the cut runs from a's end to b's end and leaves
                        // {"a":1}. With no earlier kept member, it runs from this member's start
                        // to the next kept member's start. If every member is selected, the whole
                        // body is cut.
                        var previous = properties.FindLastIndex(index,
                            row => !row.Selected);
                        var next = properties.FindIndex(index, row => !row.Selected);
                        ranges.Add(previous >= 0
                            ? (properties[previous].End, properties[index].End)
                            : next >= 0
                                ? (properties[index].Start, properties[next].Start)
                                : (properties[0].Start, properties[^1].End));
                    }
                }
            }

            if (ranges.Count == 0)
            {
                return null;
            }

            using var output = new MemoryStream(configuration.Length);
            var cursor = 0;
            // Ranges from adjacent selected members can overlap; taking the maximum end as the
            // cursor means overlapping bytes are dropped only once.
            foreach (var range in ranges.OrderBy(row => row.Start))
            {
                if (range.Start > cursor)
                {
                    output.Write(configuration, cursor, range.Start - cursor);
                }
                cursor = Math.Max(cursor, range.End);
            }
            output.Write(configuration, cursor, configuration.Length - cursor);
            return output.ToArray();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Scans only the properties of the object the reader is in and skips nested values. It returns
    /// false when the name is missing or its value has a different token kind.
    /// </summary>
    internal static bool MoveToPropertyValue(
        ref Utf8JsonReader reader,
        string name,
        JsonTokenType kind)
    {
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            var selected = string.Equals(
                reader.GetString(),
                name,
                StringComparison.OrdinalIgnoreCase);
            reader.Read();
            if (selected)
            {
                return reader.TokenType == kind;
            }
            reader.Skip();
        }

        return false;
    }

    /// <summary>
    /// PanelId and CellId are null for the node's own config.
    /// </summary>
    internal sealed record Source(
        string ArtifactPath,
        Guid? PanelId,
        Guid? CellId,
        string? ConfigJson);
}
