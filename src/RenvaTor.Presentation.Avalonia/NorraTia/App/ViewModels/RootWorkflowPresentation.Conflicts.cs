/*
 * Builds the conflict screen's read-only model for one briefcase sync. RootWorkflowConflictView
 * checks the incoming rows and stores copies of them in an immutable list.
 * RootWorkflowConflictPanelPresentation wraps one row for binding and turns each side's summary
 * into labels and counts. Each panel has two commands that send a ChooseConflict intent, stamped
 * with the revision the panel was built for, to its owner through a weak reference. The owner's
 * CanRequest decides whether a command is enabled. NotifyAdmissionChanged must be called whenever
 * that answer may change, so the buttons check it again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>Immutable product projection of one current conflicted briefcase sync. The view has no accurate closed-choice denominator only until this row exists.</summary>
public sealed class RootWorkflowConflictView
{
    public const int MaximumPanels = 4096;
    public RootWorkflowConflictView(string revisionSummary,
        IEnumerable<RootWorkflowConflictRow> panels, bool canApply)
    {
        ArgumentNullException.ThrowIfNull(revisionSummary);
        ArgumentNullException.ThrowIfNull(panels);
        // Take(MaximumPanels + 1) reads at most one item past the limit, so an oversized or
        // endless sequence is rejected without being read in full. For example, 4097 items give a
        // length of 4097, which is greater than 4096, so the constructor throws.
        var copied = panels.Take(MaximumPanels + 1).ToArray();
        if (copied.Length > MaximumPanels)
            throw new ArgumentException("Too many workflow conflict panels.", nameof(panels));
        var ids = new HashSet<Guid>();
        var rows = ImmutableArray.CreateBuilder<RootWorkflowConflictRow>(copied.Length);
        foreach (var row in copied)
        {
            var conflict = row?.Conflict;
            // Rejects a null row, a missing side, an empty id, a repeated id (HashSet.Add returns
            // false the second time), or any choice other than null (undecided) or one of the two
            // keep tokens. One bad row fails the whole view.
            if (conflict is null || conflict.Mine is null || conflict.Theirs is null
                || conflict.PanelId == Guid.Empty || !ids.Add(conflict.PanelId)
                || row!.Choice is not (null or "keep_mine" or "keep_theirs"))
                throw new ArgumentException("Workflow conflict rows require unique panel identities and explicit valid choices.", nameof(panels));
            // Both version summaries are rebuilt with `with { }` shallow copies. Pending count,
            // choice and CanChoose are carried over unchanged.
            rows.Add(new RootWorkflowConflictRow(new BriefcaseSyncPanelConflict(
                conflict.PanelId, conflict.PendingMutationCount,
                conflict.Mine with { }, conflict.Theirs with { }), row.Choice, row.CanChoose));
        }
        RevisionSummary = revisionSummary;
        // MoveToImmutable needs the count to equal the builder's capacity. That holds here because
        // every copied row is either added or causes a throw.
        Panels = rows.MoveToImmutable();
        CanApply = canApply;
    }
    public string RevisionSummary { get; }
    public ImmutableArray<RootWorkflowConflictRow> Panels { get; }
    public bool CanApply { get; }
}

/// <summary>One panel with exactly two closed choices. Its closed enum is never displayed as an editable string.</summary>
public sealed class RootWorkflowConflictPanelPresentation : ObservableObject
{
    private readonly RootWorkflowConflictRow row;
    internal RootWorkflowConflictPanelPresentation(RootWorkflowConflictRow row,
        long revision, RootWorkflowPresentation owner)
    {
        this.row = row;
        // Intentionally not strongly rooted by the detached command: a row does
        // not keep the view model or screen alive.
        var weak = new WeakReference<RootWorkflowPresentation>(owner);
        // Builds one command per choice token. The intent is created once and captured together
        // with the revision, so every click reports the same panel, token and revision.
        IRelayCommand Choice(string expected)
        {
            var intent = new RootWorkflowIntent(RootWorkflowIntentKind.ChooseConflict,
                row.Conflict.PanelId, expected);
            return new RelayCommand(() =>
            {
                // If the owner has been collected, Execute does nothing and CanExecute returns
                // false, which disables the button.
                if (weak.TryGetTarget(out var owner))
                    RootWorkflowPresentation.Observe(owner.RequestAsync(
                        intent, revision));
            }, () => weak.TryGetTarget(out var owner) && owner.CanRequest(intent, revision));
        }
        KeepMineCommand = Choice("keep_mine");
        KeepTheirsCommand = Choice("keep_theirs");
    }
    public BriefcaseSyncPanelConflict Conflict => row.Conflict;
    public Guid PanelId => Conflict.PanelId;
    public int PendingMutationCount => Conflict.PendingMutationCount;
    /// <summary>
    /// An absent side shows the given fallback text, and a present side with a blank name shows
    /// "Unnamed panel".
    /// </summary>
    public string MinePanelName => PanelName(Conflict.Mine, "Not present in package");
    public string MineExistence => Existence(Conflict.Mine);
    public int MineCellsAdded => Conflict.Mine.CellsAdded;
    public int MineCellsRemoved => Conflict.Mine.CellsRemoved;
    public int MineCellsMoved => Conflict.Mine.CellsMoved;
    public int MineCellsChanged => Conflict.Mine.CellsChanged;
    public string MinePanelMetadataChange => Change(Conflict.Mine.PanelMetadataChanged);
    public string MinePanelSizeChange => Change(Conflict.Mine.PanelSizeChanged);
    public string TheirsPanelName => PanelName(Conflict.Theirs, "Not present in cloud");
    public string TheirsExistence => Existence(Conflict.Theirs);
    public int TheirsCellsAdded => Conflict.Theirs.CellsAdded;
    public int TheirsCellsRemoved => Conflict.Theirs.CellsRemoved;
    public int TheirsCellsMoved => Conflict.Theirs.CellsMoved;
    public int TheirsCellsChanged => Conflict.Theirs.CellsChanged;
    public string TheirsPanelMetadataChange => Change(Conflict.Theirs.PanelMetadataChanged);
    public string TheirsPanelSizeChange => Change(Conflict.Theirs.PanelSizeChanged);
    public bool HasChoice => row.Choice is not null;
    /// <summary>
    /// The check mark shows the current choice. When Choice is null, neither label is marked.
    /// </summary>
    public string KeepMineLabel => row.Choice == "keep_mine" ? "Keep Mine ✓" : "Keep Mine";
    public string KeepTheirsLabel => row.Choice == "keep_theirs" ? "Keep Theirs ✓" : "Keep Theirs";
    public IRelayCommand KeepMineCommand { get; }
    public IRelayCommand KeepTheirsCommand { get; }
    /// <summary>
    /// The commands do not watch the owner, so nothing re-evaluates CanExecute unless this method
    /// is called.
    /// </summary>
    internal void NotifyAdmissionChanged()
    {
        KeepMineCommand.NotifyCanExecuteChanged();
        KeepTheirsCommand.NotifyCanExecuteChanged();
    }
    private static string PanelName(BriefcaseSyncPanelVersionSummary version, string absent)
        => !version.Exists ? absent : string.IsNullOrWhiteSpace(version.PanelName) ? "Unnamed panel" : version.PanelName;
    /// <summary>
    /// Combines two flags. For example, ExistsChanged true with Exists false gives "Removed since
    /// export", and both false gives "Absent at export".
    /// </summary>
    private static string Existence(BriefcaseSyncPanelVersionSummary version)
        => version.ExistsChanged ? (version.Exists ? "Added since export" : "Removed since export")
            : (version.Exists ? "Present at export" : "Absent at export");
    private static string Change(bool changed) => changed ? "Changed" : "Unchanged";
}
