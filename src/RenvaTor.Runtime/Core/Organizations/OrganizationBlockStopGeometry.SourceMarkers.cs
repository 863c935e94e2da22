/*
 * Turns raw JSON stop-geometry rows into source markers, each carrying a hash of its raw text and,
 * when refused, a reason string; rows are refused with a reason instead of throwing. Refused
 * markers keep their index, hash and length, and duplicate ids across a block's markers are then
 * marked afterwards. Source bindings and configs are reduced to hashes, with marker identity
 * members stripped from configs before hashing. A normalizer writes JSON with sorted, lower-cased,
 * null-free object members for order-insensitive hashing, and accepted marker rows map to sensor
 * or block-end uploads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationBlockStopGeometry
{
	/// <summary>
	/// Builds the marker for the row at index. Every check writes its reason with ??=, so the first
	/// failing check in source order is the one reported and later checks cannot replace it.
	/// </summary>
	private static OrganizationBlockStopGeometrySourceMarker SourceMarker(
		JsonElement row,
		int index)
	{
		byte[] bytes = Utf8.GetBytes(row.GetRawText());
		// Non-object rows still get a hash and length but carry empty text and nulls.
		if (row.ValueKind != JsonValueKind.Object)
			return new(index, Hash(bytes), bytes.Length, "", null, null, null, null, "", "organization_stop_geometry_source_invalid");
		string type = Text(row, "type"), alignment = Text(row, "alignment");
		JsonElement parentValue = RuntimeDefinitionJson.Field(row, "parentIndicatorId");
		Guid parent;
		Guid? parentGuid = parentValue.ValueKind is JsonValueKind.String && parentValue.TryGetGuid(out parent) ? parent : null;
		int? direction = Int(row, "direction");
		double? distance = Number(row, "distanceMm"), ramp = Number(row, "rampMm");
		JsonElement traveling = RuntimeDefinitionJson.Field(row, "tc");
		// Any value other than Undefined in either field marks the row imported, including a JSON
		// null, and switches it to the imported field list and alignment rules.
		bool imported = traveling.ValueKind is not JsonValueKind.Undefined
			|| RuntimeDefinitionJson.Field(row, "travelFromEnd").ValueKind is not JsonValueKind.Undefined;
		// Only 1 or 2 count as a travel end; travelFromEnd 3 or a missing value leaves null, which
		// makes an imported row fail with SourceOneWay.
		int? travelEnd = imported
			&& Int(row, "travelFromEnd") is int value
			&& value is 1 or 2
			? value
			: null;
		string[] fields = imported ? ImportedSourceFields : SourceFields;
		// Unknown member names are matched case-insensitively. Non-imported rows need direction
		// exactly 0, so a missing direction also fails. The sum guard works on doubles: 2e9 plus
		// 2e9 exceeds int.MaxValue and is refused. Non-imported rows accept only "Head"; imported
		// rows also take "Middle" or "Tail", and an imported row with ContactSpotAlignment gets
		// the unproven reason.
		string? reason =
			imported && travelEnd is null ? SourceOneWay
			: row.EnumerateObject().Any(property => !fields.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
			|| (type != "stop" && type != "brake")
			|| (!imported && direction != 0)
			|| distance is null or < 0
			|| ramp is null or < 0
			|| distance + ramp > int.MaxValue
			|| (imported && RuntimeDefinitionJson.Field(row, "rampFormula").ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)) ? "organization_stop_geometry_source_unsupported"
			: alignment is not "Head" && !(imported && alignment is "Middle" or "Tail")
				? imported && alignment is ContactSpotAlignment
					? "organization_stop_geometry_marker_alignment_unproven"
					: "organization_stop_geometry_source_unsupported"
				: null;
		(string? anchorReason, int? anchorEnd, Guid? anchorParent) =
			Anchor(RuntimeDefinitionJson.Field(row, "anchor"), parentValue, parentGuid);
		reason ??= anchorReason;
		// A block-end anchor leaves the marker without an owner; otherwise the anchor's indicator
		// takes precedence over the row's parentIndicatorId.
		Guid? owner = anchorEnd is not null ? null : anchorParent ?? parentGuid;
		foreach (string name in new[] { "allowedTrainIds", "allowedClassifications", "allowedScheduleIds" })
		{
			JsonElement filter = RuntimeDefinitionJson.Field(row, name);
			// An absent filter or an empty array is accepted; a non-empty array or any non-array
			// value refuses the row.
			if (filter.ValueKind is not JsonValueKind.Undefined &&
				(filter.ValueKind is not JsonValueKind.Array || filter.GetArrayLength() > 0))
				reason ??= "organization_stop_geometry_source_unsupported";
		}
		JsonElement positionFormula = RuntimeDefinitionJson.Field(row, "positionFormula");
		JsonElement scheduledStopOnly = RuntimeDefinitionJson.Field(row, "scheduledStopOnly");
		if (positionFormula.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) ||
			scheduledStopOnly.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.False))
			reason ??= "organization_stop_geometry_source_unsupported";
		// Unless anchored to a block end, the marker needs a non-empty owner GUID.
		if (anchorEnd is null && (owner is null || owner == Guid.Empty))
			reason ??= "organization_stop_geometry_reference_unresolved";
		JsonElement markerKey = RuntimeDefinitionJson.Field(row, "id");
		Guid source;
		Guid? markerId = markerKey.ValueKind is JsonValueKind.String &&
			markerKey.TryGetGuid(out source) &&
			source != Guid.Empty ? source : null;
		// An absent id is allowed, but a present id that is not a GUID string, or is the empty
		// GUID, is refused.
		if (markerKey.ValueKind is not JsonValueKind.Undefined &&
			markerId is null)
			reason ??= MarkerIdInvalid;
		JsonElement resetValue = RuntimeDefinitionJson.Field(row, "reset");
		OrganizationBlockMarkerReset? reset = null;
		if (resetValue.ValueKind is not JsonValueKind.Undefined)
		{
			(var parsedReset, string? resetReason) = OrganizationBlockMarkerReset.Read(resetValue);
			reset = parsedReset;
			reason ??= resetReason;
		}
		JsonElement conditioned = RuntimeDefinitionJson.Field(row, "conditioned");
		if (conditioned.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.True or JsonValueKind.False))
			reason ??= "organization_stop_geometry_source_unsupported";
		// DisplayLossCount below counts how many of the two labels differ from their raw text,
		// giving 0, 1 or 2.
		string label = Label(type, 120), orientation = Label(alignment, 120);
		return new OrganizationBlockStopGeometrySourceMarker(
			index,
			Hash(bytes),
			bytes.Length,
			label,
			direction,
			owner,
			distance,
			ramp,
			orientation,
			reason)
		{
			DisplayLossCount = (type == label ? 0 : 1) + (alignment == orientation ? 0 : 1),
			AnchorEnd = anchorEnd, TravelEnd = travelEnd,
			Imported = imported, Id = markerId, Reset = reset,
			Conditioned = conditioned.ValueKind == JsonValueKind.True
		};
	}
	/// <summary>
	/// Lenient readers for one source row: a missing or mistyped value reads as empty text or
	/// null, so the row is refused with a reason instead of an exception.
	/// </summary>
	private static string Text(JsonElement row, string name) =>
		RuntimeDefinitionJson.Field(row, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() ?? "" : "";

	/// <summary>
	/// Only JSON numbers representable as Int32 are read; 1.5 or 3000000000 read as null.
	/// </summary>
	private static int? Int(JsonElement row, string name) =>
		RuntimeDefinitionJson.Field(row, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out int number) ? number : null;

	/// <summary>
	/// Infinite or NaN results read as null, so distance and ramp stay finite.
	/// </summary>
	private static double? Number(JsonElement row, string name) =>
		RuntimeDefinitionJson.Field(row, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetDouble(out double number) && double.IsFinite(number) ? number : null;
	private static ImmutableArray<OrganizationBlockStopGeometrySourceMarker> DistinctIds(
		ImmutableArray<OrganizationBlockStopGeometrySourceMarker> markers)
	{
		// Marker ids must be unique within one block's rows: every marker whose id another marker
		// also carries is rejected, not just the later ones.
		var shared = markers.Where(row => row.Id is not null)
			.GroupBy(row => row.Id!.Value).Where(group => group.Count() > 1)
			.Select(group => group.Key).ToHashSet();
		// When no id repeats, the same array is returned unchanged.
		if (shared.Count == 0) return markers;
		// Rows without an id are untouched; for ids A, A, B both A rows get MarkerIdDuplicate,
		// replacing any earlier reason, and B is kept.
		return [.. markers.Select(row => row.Id is not { } id || !shared.Contains(id) ? row : row with { Reason = MarkerIdDuplicate })];
	}

	/// <summary>
	/// Returns a reason, a block end (1 or 2) or an indicator GUID; an absent or null anchor
	/// returns all nulls so the row's own parent applies. Member names here are matched exactly,
	/// unlike the row's case-insensitive field check.
	/// </summary>
	private static (string? Reason, int? End, Guid? Parent) Anchor(
		JsonElement anchor,
		JsonElement parentValue,
		Guid? parent)
	{
		if (anchor.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
			return (null, null, null);
		if (anchor.ValueKind is not JsonValueKind.Object ||
			anchor.EnumerateObject().Any(property => property.Name is not ("kind" or "end" or "parentIndicatorId")))
			return ("organization_stop_geometry_source_unsupported", null, null);
		JsonElement kind = RuntimeDefinitionJson.Field(anchor, "kind");
		JsonElement endValue = RuntimeDefinitionJson.Field(anchor, "end");
		JsonElement parentField = RuntimeDefinitionJson.Field(anchor, "parentIndicatorId");
		if (kind.ValueKind is not JsonValueKind.String)
			return ("organization_stop_geometry_source_unsupported", null, null);
		// A block-end anchor is refused when both it and the row name a parent indicator, or when
		// end is not the number 1 or 2.
		if (string.Equals(kind.GetString(), "blockEnd", StringComparison.OrdinalIgnoreCase))
		{
			bool parentConflict = parentField.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
				&& parentValue.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
			int markerEnd = 0;
			bool bothEnds = endValue.ValueKind is JsonValueKind.Number
				&& endValue.TryGetInt32(out markerEnd)
				&& markerEnd is 1 or 2
				&& !parentConflict;
			return !bothEnds ? ("organization_stop_geometry_source_unsupported", null, null) : (null, markerEnd, null);
		}
		// Sensor anchors must not give an end; any other kind is refused.
		if (!string.Equals(kind.GetString(), "sensor", StringComparison.OrdinalIgnoreCase) ||
			endValue.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
			return ("organization_stop_geometry_source_unsupported", null, null);
		if (parentField.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
			return (null, null, null);
		// The anchor's indicator must agree with the row's parsed parent when there is one; a row
		// parent that failed to parse does not constrain it.
		return parentField.ValueKind is JsonValueKind.String &&
			parentField.TryGetGuid(out Guid indicator) &&
			(parent is null || indicator == parent.Value)
			? (null, null, indicator)
			: ("organization_stop_geometry_source_unsupported", null, null);
	}

	/// <summary>
	/// Hashes the block id with each source's location and config digest in the given order, so
	/// reordering sources changes the hash.
	/// </summary>
	private static string SourceHash(
		Guid block,
		ImmutableArray<OrganizationBlockStopGeometrySource> sources) =>
		Hash(Serialize(new
		{
			Block = block,
			Sources = sources.Select(row =>
			{
				(string config, int length) = BindingDigest(row.RawConfigJson);
				return new { row.ArtifactPath, Graph = row.GraphNodeId, Panel = row.PanelId, Cell = row.CellId, Config = config, Length = length };
			}).ToArray()
		}));

	/// <summary>
	/// Blank or whitespace configs are hashed as raw bytes. If stripping returns null the raw bytes
	/// are used too, and the returned length always matches the bytes hashed.
	/// </summary>
	internal static (string Config, int Length) BindingDigest(string config)
	{
		byte[] bytes = Utf8.GetBytes(config);
		byte[]? canonical = string.IsNullOrWhiteSpace(config)
			? null
			: BlockMarkerSources.WithoutMarkerMembers(bytes, MarkerIdentityMembers);
		return canonical is null
			? (Hash(bytes), bytes.Length)
			: (Hash(canonical), canonical.Length);
	}

	private static string NormalizedHash(JsonElement value)
	{
		using var stream = new MemoryStream();
		// The writer is disposed before ToArray so its buffered output is flushed into the stream.
		using (var writer = new Utf8JsonWriter(stream))
			WriteNormalized(value, writer);
		return Hash(stream.ToArray());
	}

	/// <summary>
	/// Select is deferred, so a missing sensor for "indicator", or a missing end for any other
	/// kind, throws on enumeration rather than here.
	/// </summary>
	internal static IEnumerable<OrganizationBlockStopMarkerUpload> BlockMarkers(
		string kind,
		Guid? sensor,
		int? end,
		ImmutableArray<OrganizationBlockStopGeometryMarker> rows) =>
		rows.Select(row => kind == "indicator"
			? OrganizationBlockStopMarkerUpload.Sensor(row.Type, sensor!.Value, row.DistanceMm, row.RampMm)
			: OrganizationBlockStopMarkerUpload.AtBlockEnd(row.Type, end!.Value, row.DistanceMm, row.RampMm));

	/// <summary>
	/// Objects drop null-valued members, sort names case-insensitively and lower-case them, arrays
	/// keep their order, and scalars are copied; {"B":1,"a":null,"C":[2,1]} becomes
	/// {"b":1,"c":[2,1]}.
	/// </summary>
	internal static void WriteNormalized(JsonElement value, Utf8JsonWriter writer)
	{
		if (value.ValueKind is JsonValueKind.Object)
		{
			writer.WriteStartObject();
			foreach (var property in value.EnumerateObject()
				.Where(row => row.Value.ValueKind is not JsonValueKind.Null)
				.OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase))
			{
				writer.WritePropertyName(property.Name.ToLowerInvariant());
				WriteNormalized(property.Value, writer);
			}
			writer.WriteEndObject();
		}
		else if (value.ValueKind is JsonValueKind.Array)
		{
			writer.WriteStartArray();
			foreach (JsonElement item in value.EnumerateArray())
				WriteNormalized(item, writer);
			writer.WriteEndArray();
		}
		else value.WriteTo(writer);
	}

	/// <summary>
	/// Serialized record holding a schema version, the organization, layout and definition
	/// revision, and its bindings.
	/// </summary>
	private sealed record StoredArtifact(
		int SchemaVersion,
		Guid OrganizationId,
		Guid LayoutId,
		long DefinitionRevision,
		ImmutableArray<StoredBinding> Bindings);
}
