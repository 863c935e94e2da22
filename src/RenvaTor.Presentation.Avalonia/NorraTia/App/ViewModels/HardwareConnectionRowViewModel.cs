using System;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One hardware connection in the list: its saved definition plus its live state. Named plainly
/// for how an operator reads it - "Connect", "Disconnect" - never the protocols. The Connect /
/// Disconnect actions on the screen's view-model resolve this row and act on it; the row never
/// carries a transport or a subsystem.
/// </summary>
public sealed partial class HardwareConnectionRowViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Sentence), nameof(HasSentence))]
    private string? _detail;

    /// <summary>
    /// A one-time sentence shown above the row after the operator last acted on it. Unlike Detail
    /// it is replaced only by the next action on the same row, not rewritten by every poll.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Sentence), nameof(HasSentence))]
    private string? _actionMessage;

    /// <summary>True while the subsystem or transport is open and serving traffic.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowConnect), nameof(ShowDisconnect), nameof(IsFailure))]
    private bool _isLive;

    /// <summary>
    /// True while a Connect has been issued and the device has not yet answered either way.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowConnect), nameof(ShowDisconnect), nameof(IsFailure))]
    private bool _isInFlight;

    /// <summary>True while the screen's transport client is holding a connection open.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowConnect), nameof(ShowDisconnect))]
    private bool _transportHeld;

    /// <summary>True while the screen is actively connecting or closing this row.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowConnect), nameof(ShowDisconnect))]
    private bool _isActing;

    /// <summary>True when the row's Connect / Disconnect actions may be offered at all.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowConnect), nameof(ShowDisconnect))]
    private bool _canAct;

    /// <summary>
    /// State has no NotifyPropertyChangedFor, so IsFailure relies on Apply to raise it.
    /// </summary>
    [ObservableProperty] private string _state = "";

    /// <summary>
    /// The saved definition as the edit sheet last left it - swapped in as a whole by
    /// <see cref="WithConnection"/> because every field changes together.
    /// </summary>
    public HardwareConnection Connection { get; private set; }

    /// <summary>The saved connection's id, for acting on the matching row.</summary>
    public Guid Id => Connection.Id;

    /// <summary>
    /// The line shown beneath the name: the operator's last action note if there is one,
    /// otherwise the live detail, otherwise empty.
    /// </summary>
    public string Sentence => ActionMessage ?? Detail ?? "";

    /// <summary>
    /// An empty ActionMessage or Detail still counts as no sentence, even though it wins the ?? in
    /// Sentence.
    /// </summary>
    public bool HasSentence => !string.IsNullOrEmpty(Sentence);

    /// <summary>On while the line is unhealthy, so the red can stand out.</summary>
    public bool IsFailure => !IsLive && !IsInFlight && Detail is not null
                             && State != "Turned off";

    /// <summary>
    /// Offer Connect only when the screen has nothing open and nothing is already being attempted -
    /// never at the same time as Disconnect, and never behind a transition in flight.
    /// </summary>
    public bool ShowConnect => CanAct && !IsActing && !TransportHeld && !IsInFlight && !IsLive;

    /// <summary>
    /// Disconnect stays offered while a Connect is still in flight, so an attempt can be abandoned.
    /// Connect and Disconnect are never both true, because ShowConnect requires all three flags to
    /// be false.
    /// </summary>
    public bool ShowDisconnect => CanAct && (TransportHeld || IsLive || IsInFlight);

    public HardwareConnectionRowViewModel(HardwareConnection connection)
    {
        Connection = connection;
        // A new row starts from its saved state rather than a poll. A turned-off connection shows
        // its enable hint immediately.
        Apply(NotConnected(connection.Id, connection.IsEnabled));
    }

    /// <summary>
    /// Swaps in the edited saved definition; the live state is left as it is.
    /// </summary>
    internal HardwareConnectionRowViewModel WithConnection(HardwareConnection connection)
    {
        Connection = connection;
        // Connection has a private setter and no generated notification, so bindings to it refresh
        // only through this call. Id is not notified here.
        OnPropertyChanged(nameof(Connection));
        return this;
    }

    /// <summary>Replaces the row's live state wholesale - every poll hands over a complete reading.</summary>
    internal void Apply(HardwareConnectionLiveState live)
    {
        State = live.State;
        Detail = live.Detail;
        IsLive = live.IsLive;
        IsInFlight = live.IsInFlight;
        TransportHeld = live.TransportHeld;
        // The action note is cleared only on a live or in-flight reading. A plain "Not connected"
        // poll keeps the operator's note, because Sentence prefers ActionMessage over Detail.
        if (live.IsLive || live.IsInFlight)
        {
            // A fresh action has taken over: the "Connected"/"Connecting…" line replaces whatever
            // note the operator's last press left behind (e.g. a device that did not answer).
            ActionMessage = null;
        }
        // State can change IsFailure, but only the bool flags notify it, so it is raised here once
        // all fields are set. Example: "Turned off" to "Not connected" with Detail already set
        // flips IsFailure from false to true.
        OnPropertyChanged(nameof(IsFailure));
    }

    /// <summary>
    /// A row before anything has been attempted - its saved state, not a reading of a live one.
    /// </summary>
    internal static HardwareConnectionLiveState NotConnected(Guid id, bool enabled)
    {
        if (!enabled)
        {
            // The "Turned off" state string is matched literally by IsFailure. Changing it here
            // would paint this hint red.
            return new HardwareConnectionLiveState(
                id,
                "Turned off",
                "This connection is turned off in its saved settings. Choose Edit and turn on Enabled to connect it.",
                IsLive: false,
                IsInFlight: false,
                TransportHeld: false);
        }

        // A null detail keeps an enabled, never-attempted row out of IsFailure and leaves Sentence
        // empty.
        return new HardwareConnectionLiveState(
            id,
            "Not connected",
            null,
            IsLive: false,
            IsInFlight: false,
            TransportHeld: false);
    }
}
