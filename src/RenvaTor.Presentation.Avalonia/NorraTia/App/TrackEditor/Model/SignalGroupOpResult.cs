namespace NorraTia.App.TrackEditor.Model;

/// <summary>The outcome of grouping, ungrouping or reassigning the aspect family of a signal mast.</summary>
public sealed record SignalGroupOpResult(bool Success, string? Error = null);
