/*
 * Produces the panel document for one layout from SQLite storage. A stored row in
 * offline_panel_documents is used unchanged when one matches. Otherwise the seed document is
 * loaded, deleted_panel_cells is applied to remove cells, and panel_cells is applied to replace or
 * add cells. Changed panels get their Data "cells" array rebuilt, and the result is validated.
 * Every table read is capped in rows, and every column is strictly type-checked. Malformed storage
 * raises InvalidDataException, and SQLite errors are wrapped as the same exception type.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>Synthesize one panel authority from migrated current and deleted-cell tables.</summary>
internal static class WorkingPanelDocumentReader
{
	private const int MaximumRows = 100000;
	internal static RuntimePanelDocument Read(SqliteConnection database, Guid layout, ReadOnlyMemory<byte>? seed)
	{
		try { return ReadCore(database, layout, seed); }
		catch (SqliteException exception)
		{
			throw new InvalidDataException("Panel storage could not be read; mounted configuration is not usable.", exception);
		}
	}

	private static RuntimePanelDocument ReadCore(SqliteConnection database, Guid layout, ReadOnlyMemory<byte>? seed)
	{
		// An empty layout GUID is rejected before any table is read.
		if (layout == Guid.Empty) { throw new InvalidDataException("local_presentation_layout_invalid"); }
		RuntimePanelDocument? current = ReadCurrent(database, layout);
		// A stored current document takes priority, and no legacy tables are consulted.
		if (current is not null) { return current; }
		RuntimePanelDocument document = RuntimePanelDocumentReader.ReadSeed(layout, seed);
		var panels = document.Panels.ToDictionary(panel => panel.PanelId);
		var diagnostics = document.Diagnostics.ToList();
		bool changed = false;
		// Deletions run before panel_cells, so a cell listed in both tables ends up present with
		// its panel_cells data.
		if (HasTable(database, "deleted_panel_cells"))
		{
			using SqliteCommand cells = database.CreateCommand();
			cells.CommandText = "SELECT cell_id,panel_id FROM deleted_panel_cells";
			using SqliteDataReader reader = cells.ExecuteReader();
			int count = 0;
			var identities = new HashSet<Guid>();
			while (reader.Read())
			{
				Limit(++count);
				Guid cell = Identity(reader, 0), panel = Identity(reader, 1);
				if (!identities.Add(cell)) { throw new InvalidDataException("Deleted panel cell is duplicated."); }
				if (panels.TryGetValue(panel, out RuntimePanel? existing))
				{
					// Removing a cell that is not in the panel still sets changed, which switches
					// the source to the legacy overlay.
					panels[panel] = existing with { Cells = Array.AsReadOnly(existing.Cells.Where(value => value.CellId != cell).ToArray()) };
					changed = true;
				}
				else { diagnostics.Add("deleted_cell_panel_unresolved:" + cell); }
			}
		}
		if (HasTable(database, "panel_cells"))
		{
			using SqliteCommand cells = database.CreateCommand();
			// config_json is returned only when it is text within the byte bound, otherwise NULL.
			// Its type and length come back separately as columns 17 and 18, so oversized or
			// non-text values are rejected instead of being silently treated as missing.
			cells.CommandText = "SELECT cell_id,panel_id,col,row,element_type_code,band,elevation,z_index,orientation,span_width,span_height,\n  name,dcc_address,is_block_segment,graph_node_id,\n  CASE WHEN typeof(config_json)='text' AND length(CAST(config_json AS BLOB))<=33554432 THEN config_json ELSE NULL END,\n  track_class,typeof(config_json),length(CAST(config_json AS BLOB))\nFROM panel_cells";
			using SqliteDataReader reader = cells.ExecuteReader();
			int count = 0;
			var identities = new HashSet<Guid>();
			while (reader.Read())
			{
				Limit(++count);
				Guid cell = Identity(reader, 0), panel = Identity(reader, 1);
				if (!identities.Add(cell)) { throw new InvalidDataException("Legacy panel cell is duplicated."); }
				if (!panels.TryGetValue(panel, out RuntimePanel? existing))
				{
					diagnostics.Add("panel_cell_panel_unresolved:" + cell);
					continue;
				}
				string kind = reader.GetString(17);
				if ((kind != "null" && kind != "text")
					|| (!reader.IsDBNull(18) && reader.GetInt64(18) > 33554432L))
				{ throw new InvalidDataException("Legacy panel configuration is invalid or exceeds its bound."); }
				RuntimePanelCell? preserved = existing.Cells.FirstOrDefault(value => value.CellId == cell);
				string code = Text(reader, 4, false);
				// The existing element type id is kept only when the stored code still matches,
				// otherwise it is reset to 0.
				int id = preserved is not null && preserved.ElementTypeCode == code ? preserved.ElementTypeId : 0;
				var data = JsonSerializer.SerializeToElement(new System.Text.Json.Nodes.JsonObject
				{
					["cellId"] = cell,["col"] = Integer(reader,2),["row"] = Integer(reader,3),["elementTypeCode"] = code,
					["elementTypeId"] = id,["band"] = Integer(reader,5),["elevation"] = Integer(reader,6),["zIndex"] = Integer(reader,7),
					["orientation"] = Integer(reader,8),["spanWidth"] = Math.Max(1, Integer(reader,9)),["spanHeight"] = Math.Max(1, Integer(reader,10)),
					["name"] = Text(reader,11,true),["dccAddress"] = Integer(reader,12),["isBlockSegment"] = Flag(reader,13),
					["graphNodeId"] = OptionalIdentity(reader,14),["configJson"] = Text(reader,15,true),["trackClass"] = Text(reader,16,true)
				});
				RuntimePanelCell parsed = RuntimePanelDocumentReader.ReadCell(data, false, diagnostics);
				// A replaced or new cell is appended, so it moves to the end of the panel's cell
				// list.
				RuntimePanelCell[] replacement = existing.Cells.Where(value => value.CellId != cell).Append(parsed).ToArray();
				panels[panel] = existing with { Cells = Array.AsReadOnly(replacement) };
				changed = true;
			}
		}
		// Once anything changed, every panel's Data is rebuilt, including untouched panels. Panels
		// are ordered by Index, then PanelId.
		ReadOnlyCollection<RuntimePanel> synthesized = Array.AsReadOnly(panels.Values.OrderBy(p => p.Index).ThenBy(p => p.PanelId).Select(p => changed ? WithCurrentCellData(p) : p).ToArray());
		RuntimePanelDocumentReader.Validate(layout, synthesized, false);
		return new RuntimePanelDocument(
			layout,
			changed ? PanelDocumentSource.LegacyCellOverlay : document.Source,
			synthesized, changed ? null : document.SourceSha256, diagnostics.AsReadOnly());
	}

	private static RuntimePanel WithCurrentCellData(RuntimePanel panel)
	{
		var data = JsonSerializer.SerializeToNode(panel.Data)!.AsObject();
		// The existing key's casing, such as "Cells", is reused. Two keys that differ only in case
		// make SingleOrDefault throw.
		string key = data.Select(pair => pair.Key).SingleOrDefault(name => name.Equals("cells", StringComparison.OrdinalIgnoreCase)) ?? "cells";
		data[key] = new System.Text.Json.Nodes.JsonArray(panel.Cells.Select(cell => JsonSerializer.SerializeToNode(cell.Data)).ToArray());
		return panel with { Data = JsonSerializer.SerializeToElement(data) };
	}

	private static RuntimePanelDocument? ReadCurrent(SqliteConnection database, Guid layout)
	{
		if (!HasTable(database, "offline_panel_documents")) { return null; }
		using SqliteCommand command = database.CreateCommand();
		// A layout_id that is not text of at most 64 characters comes back NULL, which Identity
		// rejects. As a result, one bad row fails the read even when it belongs to another layout.
		command.CommandText = "SELECT CASE WHEN typeof(layout_id)='text' AND length(layout_id)<=64 THEN layout_id ELSE NULL END,\n  schema_version,typeof(schema_version),typeof(snapshot_json),length(CAST(snapshot_json AS BLOB)),\n  CASE WHEN typeof(snapshot_json)='text' AND length(CAST(snapshot_json AS BLOB))<=33554432 THEN snapshot_json ELSE NULL END\nFROM offline_panel_documents";
		using SqliteDataReader reader = command.ExecuteReader();
		RuntimePanelDocument? selected = null;
		int count = 0;
		while (reader.Read())
		{
			// The row limit counts every row, not just rows that match this layout.
			Limit(++count);
			if (Identity(reader,0) != layout) { continue; }
			// A second matching row, a schema_version other than the integer 1, or a snapshot that
			// is not non-empty text within the bound all fail the read.
			if (selected is not null || reader.GetString(2)!="integer" || reader.GetInt64(1)!=1 || reader.GetString(3)!="text" || reader.IsDBNull(4) || reader.GetInt64(4)<=0 || reader.GetInt64(4)>33554432) { throw new InvalidDataException("local_presentation_document_contract_invalid"); }
			selected = RuntimePanelDocumentReader.ReadDocument(layout, reader.GetString(5));
		}
		return selected;
	}

	private static bool HasTable(SqliteConnection database, string table)
	{
		using SqliteCommand command = database.CreateCommand();
		command.CommandText = "SELECT type FROM pragma_table_list() WHERE schema='main' AND name=$name COLLATE NOCASE";
		command.Parameters.AddWithValue("$name", table);
		using SqliteDataReader reader = command.ExecuteReader();
		if (!reader.Read()) { return false; }
		// Views and other non-table objects with the name are rejected, as is more than one match.
		if (reader.GetString(0) != "table" || reader.Read()) { throw new InvalidDataException("Panel storage must be an ordinary table."); }
		return true;
	}
	private static Guid Identity(SqliteDataReader row, int index)
	{
		// The value must be text of at most 64 characters that parses to a non-empty GUID.
		if (row.GetValue(index) is not string value || value.Length > 64 || !Guid.TryParse(value, out Guid guid) || guid == Guid.Empty) { throw new InvalidDataException("Panel storage identity is invalid."); }
		return guid;
	}
	private static Guid? OptionalIdentity(SqliteDataReader row, int index) => row.IsDBNull(index) ? null : Identity(row, index);
	private static string Text(SqliteDataReader row, int index, bool nullable)
	{
		// Only nullable fields map NULL to an empty string. Any other non-text value, including a
		// blob, is rejected.
		return nullable && row.IsDBNull(index) ? "" : row.GetValue(index) as string
			?? throw new InvalidDataException("Panel storage text field is invalid.");
	}
	private static int Integer(SqliteDataReader row, int index)
	{
		object? value = row.GetValue(index);
		// Only SQLite integers within int range pass, so REAL values and NULL are rejected.
		if (value is not long raw || raw < int.MinValue || raw > int.MaxValue) { throw new InvalidDataException("Panel storage integer is invalid."); }
		return (int)raw;
	}
	/// <summary>
	/// Only 0 and 1 are accepted as flag values.
	/// </summary>
	private static bool Flag(SqliteDataReader row, int index) => Integer(row, index) is 0 ? false : Integer(row, index) is 1 ? true : throw new InvalidDataException("Panel storage flag is invalid.");
	/// <summary>
	/// Up to MaximumRows rows are allowed, and row 100001 throws.
	/// </summary>
	private static void Limit(int count) { if (count > MaximumRows) { throw new InvalidDataException("Panel storage row bound exceeded."); } }
}
