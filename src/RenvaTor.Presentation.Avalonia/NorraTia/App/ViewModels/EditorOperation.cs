using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One undoable editor step: what it is called, how the scene is put forward and back, and how
/// the layout store is written forward and back.
/// </summary>
public sealed record EditorOperation(
    string Label,
    Action ApplyScene,
    Action RevertScene,
    Func<ILayoutEditorWriter, Task> ApplyPersist,
    Func<ILayoutEditorWriter, Task> RevertPersist);
