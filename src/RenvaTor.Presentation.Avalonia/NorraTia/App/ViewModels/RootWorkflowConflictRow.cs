using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One conflicted panel of a briefcase sync with the operator's choice so far: null while not yet
/// chosen, else "keep_mine" or "keep_theirs".
/// </summary>
public sealed record RootWorkflowConflictRow(BriefcaseSyncPanelConflict Conflict, string? Choice, bool CanChoose);
