/*
 * Immutable request payloads for cloud sessions, saved preferences and editor cell creation;
 * positional records compare by value, and trailing parameters that default to null can be
 * omitted.
 */
namespace RenvaTor.Runtime.Contracts;
public sealed record CloudSessionStartRequest(
    Guid LayoutId,
    string? LayoutName = null,
    string? Role = null,
    string? Era = null);

/// <summary>
/// Action is a free-form string, and nothing here limits its values.
/// </summary>
public sealed record CloudSessionLifecycleRequest(
    Guid SessionId,
    string Action);

public sealed record CloudSavePreferencesRequest(
    int InterfaceStyle,
    int PhosphorColor,
    bool CrtEffects,
    bool UppercaseMode,
    bool? HideVirtualSignals = null);

/// <summary>
/// Only PanelId, Col, Row, Band and ElementTypeId are required; every other field defaults to null.
/// </summary>
public sealed record CloudEditorCreateCellRequest(
    Guid PanelId,
    int Col,
    int Row,
    int Band,
    int ElementTypeId,
    Guid? CellId = null,
    int? Elevation = null,
    int? ZIndex = null,
    int? Orientation = null,
    string? Name = null,
    int? DccAddress = null,
    int? SpanWidth = null,
    int? SpanHeight = null,
    bool? IsBlockSegment = null,
    string? ConfigJson = null,
    string? TrackClass = null,
    Guid? GraphNodeId = null);
