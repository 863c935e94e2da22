/*
 * Immutable records carrying cloud editor data: a CTC machine's code-button flag with string-keyed
 * names, and one grid cell's placement, layering, element type, span, track classes, graph links
 * and configuration.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;
public sealed record CloudEditorCtcMachine(bool CodeButton,
	ImmutableDictionary<string, string> Names);
public sealed record CloudEditorCell(Guid Id, int Col, int Row, int Band, int Elevation,
	int ZIndex, int ElementTypeId, string? ElementTypeCode, int Orientation, int SpanWidth,
	int SpanHeight, bool IsBlockSegment, string? Name, int? DccAddress, int? TrackClass,
	int? ResolvedTrackClass, string? TrackClassFromBlock, Guid? GraphNodeId,
	Guid? GraphEdgeId, string? ConfigJson, bool IsLocked);
