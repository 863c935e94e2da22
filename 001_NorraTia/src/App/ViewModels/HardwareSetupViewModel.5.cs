using System;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Localization;
using NorraTia.App.Navigation;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class HardwareSetupViewModel : ViewModelBase, IDisposable, IAsyncNavigationGuard
{
    [ObservableProperty]
    private bool _canTrackPower;

    [ObservableProperty]
    private bool _canLocoControl;

    [ObservableProperty]
    private bool _canTurnoutControl;

    [ObservableProperty]
    private bool _canDetection;

    [ObservableProperty]
    private bool _canSignalControl;

    [ObservableProperty]
    private bool _canRailCom;

    [ObservableProperty]
    private bool _canProgramming;

    [ObservableProperty]
    private bool _isPrimary;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _autoConnect;

    [ObservableProperty]
    private int? _slotNumber;

    /// <summary>
    /// Every computed property that reads IsBusy must be listed here, or its bound control keeps a
    /// stale value. Connection commands are refreshed separately in OnIsBusyChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveLearnReviews), nameof(CanRetryLearnEvidence), nameof(CanAbortLearnReview), nameof(CanMutateHardware), nameof(CanOpenConnectionControls))]
    private bool _isBusy;

    /// <summary>
    /// Setting this to null re-raises IsDetecting and IsOverlayOpen, so the bound overlay updates.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDetecting), nameof(IsOverlayOpen))]
    private HardwareDetectionWizardViewModel? _wizard;

    [ObservableProperty]
    private string _learnCaptureState = LearnCaptureStateBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLearnRosterFailure))]
    private string? _learnRosterFailure;

    /// <summary>
    /// 300 seconds gives a five-minute learn session by default.
    /// </summary>
    [ObservableProperty]
    private int _learnDurationSeconds = 300;

    [ObservableProperty]
    private bool _learnActiveProbe;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LearnConfidenceThresholdPercent))]
    private double _learnConfidenceThreshold = 0.55;

    [ObservableProperty]
    private bool _learnSensors = true;

    [ObservableProperty]
    private bool _learnTurnouts = true;

    [ObservableProperty]
    private bool _learnLocomotives = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartLearning), nameof(CanAdjustLearnConfidenceThreshold), nameof(CanSaveLearnReviews), nameof(CanRetryLearnEvidence), nameof(CanAbortLearnReview))]
    private bool _isLearning;

    /// <summary>
    /// The start phase also blocks starting again, but unlike IsLearning it does not lock the
    /// confidence threshold.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartLearning), nameof(CanSaveLearnReviews), nameof(CanRetryLearnEvidence), nameof(CanAbortLearnReview))]
    private bool _isStartingLearn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveLearnReviews), nameof(CanRetryLearnEvidence), nameof(CanAbortLearnReview))]
    private Guid? _learnSessionId;

    [ObservableProperty]
    private string _learnStatus = GenericText.Ready;

    [ObservableProperty]
    private string _learnCapabilityNotice = LearnCapabilityNoticeFalse;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCheckingSystem), nameof(IsOverlayOpen))]
    private HardwareChecklistViewModel? _checklist;

    /// <summary>
    /// A null selection leaves the capability flags as they were. Only a newly chosen driver
    /// overwrites them with its defaults.
    /// </summary>
    partial void OnSelectedDriverChanged(HardwareDriver? value)
    {
        if (value is not null)
        {
            ApplyDriverCapabilityDefaults(value);
        }
    }

    /// <summary>
    /// Refreshes the connection commands whenever the busy flag changes.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        NotifyConnectionCommands();
    }

    /// <summary>
    /// HasLearnCaptureState is raised by hand here instead of through an attribute on the field.
    /// </summary>
    partial void OnLearnCaptureStateChanged(string value)
    {
        OnPropertyChanged(nameof(HasLearnCaptureState));
    }
}
