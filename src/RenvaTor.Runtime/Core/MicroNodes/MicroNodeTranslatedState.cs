namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>
/// One sensor-state frame read against its binding: what kind of state it reports, for which
/// element, and the raw state byte (already checked against the kind's range).
/// </summary>
internal sealed record MicroNodeTranslatedState(MicroNodeTranslatedKind Kind, string ElementId, byte State);
