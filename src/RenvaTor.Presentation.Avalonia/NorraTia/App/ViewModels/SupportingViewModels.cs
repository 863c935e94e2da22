/*
 * Small presentation types for the main menu and the root workflow. Immutable records describe
 * what a view shows, and a converter picks label brushes. An admission ties a menu request to the
 * view model that issued it and a revision number. RootWorkflowView gathers the optional offline,
 * file-error, session, sync and pairing parts into one snapshot stamped with a revision.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorraTia.App.ViewModels;

public sealed record MainMenuCacheRefreshView(
    bool CanRefresh,
    string Refusal);

public abstract class ViewModelBase : ObservableObject;

public static class MenuConverters
{
    /// <summary>
    /// True maps to "#4CAF50" and false to "#FFF8EB"; a new brush is created on each conversion.
    /// </summary>
    public static readonly IValueConverter LabelBrush = new FuncValueConverter<bool, IBrush>(
        isPrimary => new SolidColorBrush(Color.Parse(isPrimary ? "#4CAF50" : "#FFF8EB")));
}

public sealed class MainMenuActionAdmission
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly can create an admission; code
    /// outside it can read only Request.
    /// </summary>
    internal MainMenuActionAdmission(MainMenuViewModel owner, long revision, MainMenuActionRequest request)
    {
        Owner = owner;
        Revision = revision;
        Request = request;
    }

    internal MainMenuViewModel Owner { get; }
    internal long Revision { get; }
    public MainMenuActionRequest Request { get; }
}


public enum RootWorkflowIntentKind { RecoverSession, RetryOpenFile, RetryBriefcaseSync, DismissBriefcaseSync, OpenSidecarPairing, ChooseConflict }

public sealed record RootWorkflowIntent(RootWorkflowIntentKind Kind, Guid? PanelId = null, string? Choice = null);

public sealed record RootWorkflowOfflineView(string Badge);

public sealed record RootWorkflowFileErrorView(string Message, bool CanRetry);

public sealed record RootWorkflowPairingView(
    string Banner,
    string ActionLabel,
    bool IsCurrentSurface,
    bool CanOpen);

public sealed record RootWorkflowSyncView(
    string Message,
    string ActionLabel,
    bool CanRetry,
    bool CanDismiss);

/// <summary>Immutable root snapshot.</summary>
public sealed class RootWorkflowView
{
    /// <summary>
    /// Every part is optional and defaults to null, meaning that part is absent, so new
    /// RootWorkflowView(0) is a snapshot with nothing to show.
    /// </summary>
    public RootWorkflowView(
        long revision,
        RootWorkflowOfflineView? offline = null,
        RootWorkflowFileErrorView? openFile = null,
        string? sessionError = null,
        RootWorkflowSyncView? sync = null,
        RootWorkflowPairingView? pairing = null)
    {
        // The revision must be zero or more; for example, -1 throws before any property is set.
        if (revision < 0) throw new ArgumentOutOfRangeException(nameof(revision));
        Revision = revision;
        Offline = offline;
        OpenFile = openFile;
        SessionError = sessionError;
        Sync = sync;
        Pairing = pairing;
    }

    public long Revision { get; }
    public RootWorkflowOfflineView? Offline { get; }
    public RootWorkflowFileErrorView? OpenFile { get; }
    public string? SessionError { get; }
    public RootWorkflowSyncView? Sync { get; }
    public RootWorkflowPairingView? Pairing { get; }
}
