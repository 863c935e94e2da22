using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

/// <summary>One band of the element palette: the band, its spoken name and the element types it places.</summary>
public sealed record PaletteBand(SwitchboardBand Band, string Label, IReadOnlyList<ElementTypeView> Elements);
