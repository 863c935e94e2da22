using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;

namespace NorraTia.Domain.PanelDefinitions;

/// <summary>
/// One entry of the ordered sections list. A spacer carries no content;
/// exactly one content section has <see cref="Kind"/> Tile.
/// </summary>
/// <param name="Id">Stable identifier, unique within the definition.</param>
/// <param name="Kind">What the section contains.</param>
/// <param name="Title">Maker-author JIT string — verbatim, no casing rules.</param>
/// <param name="Binding">
/// Names the panel's data subject, or the empty string for a section with
/// nothing to read (a spacer). The maker validates the binding; an
/// unresolvable binding is excluded on activation with a structured reason.
/// </param>
/// <param name="TileCount">
/// The maker's per-control choice on the tile section only; optional on tile
/// sections and forbidden on every other kind.
/// </param>
public sealed record PanelSection(
    string Id,
    PanelSectionKind Kind,
    PanelLabel Title,
    string Binding,
    int? TileCount);

/// <summary>
/// The authored, data-shaped skeleton of a right-rail panel. It is the
/// hand-off contract with the panel generator and the single composition
/// model the deck and control compose from.
///
/// Versioned and additively evolvable: every property has a
/// sensible default and older definitions deserialize forward. Unknown keys
/// from a newer document are skipped by the codec for the same reason.
/// </summary>
/// <param name="SchemaVersion">The schema version this document declares.</param>
/// <param name="Role">The panel's role authority, by its Domain name.</param>
/// <param name="Accent">The role's accent as a token name, or null when the role has none.</param>
/// <param name="Sections">The ordered sections the panel is composed of.</param>
public sealed record PanelDefinition(
    int SchemaVersion,
    string Role,
    string? Accent,
    IReadOnlyList<PanelSection> Sections);
