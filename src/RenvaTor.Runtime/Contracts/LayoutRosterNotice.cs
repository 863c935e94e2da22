using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Identifies which roster locomotive to highlight when a layout warning delegation is activated.</summary>
/// <param name="RollingStockId">Catalog id of the locomotive to select.</param>
/// <param name="Name">Display name shown in the notice.</param>
/// <param name="Kind">Short label, e.g. "Inventory address", "Role", or "Tie-up".</param>
/// <param name="Text">Full notice text.</param>
public sealed record LayoutRosterNotice(Guid RollingStockId, string Name, string Kind, string Text);
