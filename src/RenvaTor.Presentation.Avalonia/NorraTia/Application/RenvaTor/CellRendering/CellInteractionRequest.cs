using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>A click or tap on one diagram cell: the cell's id and the band it belongs to.</summary>
public sealed record CellInteractionRequest(Guid CellId, SwitchboardBand Band);
