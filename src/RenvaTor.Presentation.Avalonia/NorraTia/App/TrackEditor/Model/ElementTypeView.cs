using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// Type-only metadata row for an element type shown in the track editor.
/// </summary>
public sealed record ElementTypeView(
    int Id,
    string Code,
    SwitchboardBand Band,
    string DisplayName,
    bool IsTrackElement = false,
    short DefaultZIndex = 0,
    string? ConfigSchema = null);
