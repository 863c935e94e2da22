/*
 * Holds the bindable settings for hardware setup: capability flags, the primary flag, an optional
 * slot number, and the learn-capture options and state. The source generator turns each field into
 * a property with change notification. Selecting a driver hands it to
 * ApplyDriverCapabilityDefaults. Busy-flag changes refresh the connection commands, and
 * capture-state changes renotify HasLearnCaptureState.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Navigation;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class HardwareSetupViewModel : ViewModelBase, IDisposable, IAsyncNavigationGuard
{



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
    private int? _slotNumber;



    [ObservableProperty]
    private string _learnCaptureState = "";


    [ObservableProperty]
    private int _learnDurationSeconds = 300;

    [ObservableProperty]
    private bool _learnActiveProbe;

    /// <summary>
    /// Each threshold change also raises a notification for LearnConfidenceThresholdPercent, so
    /// bindings to the percent form refresh together with the raw value. The threshold starts at
    /// 0.55.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LearnConfidenceThresholdPercent))]
    private double _learnConfidenceThreshold = 0.55;

    [ObservableProperty]
    private bool _learnSensors = true;

    [ObservableProperty]
    private bool _learnTurnouts = true;

    [ObservableProperty]
    private bool _learnLocomotives = true;







    partial void OnSelectedDriverChanged(HardwareDriver? value)
    {
        // Clearing the selection to null leaves the current capability flags as they are.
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

    partial void OnLearnCaptureStateChanged(string value)
    {
        // The generated setter notifies only LearnCaptureState, so HasLearnCaptureState needs its
        // own notification here for bindings to it to update.
        OnPropertyChanged(nameof(HasLearnCaptureState));
    }
}
