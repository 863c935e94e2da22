/*
 * Wraps a live hardware-learn candidate together with its optional stored record, so that a review
 * screen can show the candidate and collect a decision on it. The constructor and Update copy the
 * stored id, state, canonical address and label. The pass-through properties read from Live, while
 * CanDecide and ReviewStatus combine both sources. Update must run whenever fresh data arrives,
 * because the pass-through properties raise no notifications of their own. A second small type
 * pairs a hardware connection with a selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

public sealed partial class HardwareLearnCandidateReview : ObservableObject
{
    public HardwareLearnCandidateReview(
        HardwareLearnCandidate live,
        PersistedHardwareLearnCandidate? persisted,
        string? source = null)
    {
        Live = live;
        PersistedCandidateId = persisted?.Id;
        // With no stored record the state defaults to Pending, so ReviewStatus goes on to the
        // decision and persistence checks.
        PersistedState = persisted?.State ?? HardwareLearnCandidateState.Pending;
        displayLabel = persisted?.DisplayLabel ?? string.Empty;
        // When no source is given, a text built from the live connection id is used instead.
        this.source = source ?? $"Connection {live.ConnectionId}";
        PersistedCanonicalAddress = persisted?.CanonicalAddress;
    }

    public string? PersistedCanonicalAddress { get; private set; }
    public HardwareLearnCandidate Live { get; private set; }
    public Guid? PersistedCandidateId { get; private set; }
    public HardwareLearnCandidateState PersistedState { get; private set; }

    public Guid ConnectionId => Live.ConnectionId;
    public string ProtocolId => Live.ProtocolId;
    public string Kind => Live.Kind;
    public string ProtocolAddress => Live.ProtocolAddress;
    public string CanonicalAddress => Live.CanonicalAddress;
    public string CanonicalAddressStatus => Live.CanonicalAddressStatus;
    public int ObservationCount => Live.ObservationCount;
    public double Confidence => Live.Confidence;
    public string ConfidenceDisplay => $"{Live.Confidence:P0}";
    /// <summary>
    /// Only a Kind equal to "Locomotive", ignoring case, needs a roster target; for example,
    /// "locomotive" qualifies.
    /// </summary>
    public bool RequiresRosterTarget =>
        string.Equals(Live.Kind, "Locomotive", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A decision is allowed only when stored evidence exists, the live candidate is persistable, a
    /// stored canonical address is present, and the stored state is still Pending.
    /// </summary>
    public bool CanDecide =>
        PersistedCandidateId is not null
        && Live.Persistable
        && !string.IsNullOrEmpty(PersistedCanonicalAddress)
        && PersistedState == HardwareLearnCandidateState.Pending;

    /// <summary>
    /// Stored final states take precedence over the pending Decision; for example, a stored
    /// Accepted shows "Saved" even if Decision is Rejected. For a pending candidate, a chosen
    /// decision is checked before the slot-mapping and stored-evidence cases.
    /// </summary>
    public string ReviewStatus => PersistedState switch
    {
        HardwareLearnCandidateState.Accepted => "Saved",
        HardwareLearnCandidateState.Rejected => "Rejected",
        HardwareLearnCandidateState.Stale => "Closed",
        _ when Decision == HardwareLearnCandidateState.Accepted => "Will accept",
        _ when Decision == HardwareLearnCandidateState.Rejected => "Will reject",
        _ when !Live.Persistable => "Needs slot mapping",
        _ when PersistedCandidateId is null => "Evidence not stored",
        _ => "Needs review"
    };

    public void Update(
        HardwareLearnCandidate live,
        PersistedHardwareLearnCandidate? persisted,
        string? source = null)
    {
        Live = live;
        // A null persisted argument keeps the earlier stored canonical address, id and state
        // rather than clearing them.
        if (persisted is not null)
        {
            PersistedCanonicalAddress = persisted.CanonicalAddress;
        }
        if (source is not null)
        {
            Source = source;
        }
        PersistedCandidateId = persisted?.Id ?? PersistedCandidateId;
        PersistedState = persisted?.State ?? PersistedState;
        // A label that is already present is never overwritten; the stored label fills it only
        // when it is blank or whitespace.
        if (string.IsNullOrWhiteSpace(DisplayLabel))
        {
            if (!string.IsNullOrWhiteSpace(persisted?.DisplayLabel))
            {
                DisplayLabel = persisted.DisplayLabel;
            }
        }
        // These computed properties read Live or the stored fields and raise no notifications
        // themselves, so each one is announced here after Live is replaced.
        OnPropertyChanged(nameof(ConnectionId));
        OnPropertyChanged(nameof(ProtocolId));
        OnPropertyChanged(nameof(Kind));
        OnPropertyChanged(nameof(ProtocolAddress));
        OnPropertyChanged(nameof(CanonicalAddress));
        OnPropertyChanged(nameof(CanonicalAddressStatus));
        OnPropertyChanged(nameof(ObservationCount));
        OnPropertyChanged(nameof(Confidence));
        OnPropertyChanged(nameof(ConfidenceDisplay));
        OnPropertyChanged(nameof(RequiresRosterTarget));
        OnPropertyChanged(nameof(CanDecide));
        OnPropertyChanged(nameof(ReviewStatus));
    }

    [ObservableProperty]
    private string source;

    /// <summary>
    /// Changing the decision also re-raises ReviewStatus, since two of its cases depend on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReviewStatus))]
    private HardwareLearnCandidateState? decision;

    [ObservableProperty]
    private string displayLabel;

    [ObservableProperty]
    private RosterItem? selectedRollingStock;
}

public sealed partial class HardwareLearnConnectionChoice : ObservableObject
{
    /// <summary>
    /// The connection's id, name and driver type are read-only pass-throughs; IsSelected is the
    /// only property here that raises change notifications.
    /// </summary>
    public HardwareLearnConnectionChoice(HardwareConnection connection, bool isSelected)
    {
        Connection = connection;
        this.isSelected = isSelected;
    }

    public HardwareConnection Connection { get; }
    public Guid Id => Connection.Id;
    public string DisplayName => Connection.DisplayName;
    public string DriverType => Connection.DriverType;

    [ObservableProperty]
    private bool isSelected;
}
