using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.ViewModels;

/// <summary>The properties form asking for a signal cell's aspect family to be changed to the given aspect count.</summary>
public sealed record SignalAspectFamilyRequest(EditorCell Cell, int AspectCount);
