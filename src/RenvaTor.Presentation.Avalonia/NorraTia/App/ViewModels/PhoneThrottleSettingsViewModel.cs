/*
 * Backs a settings screen for the phone throttle server. It reads the stored setting and the
 * reachable addresses from an IPhoneThrottleSettings, exposes them as bindable properties, and
 * writes them back through SaveCommand. Reload runs after construction and after each successful
 * save, with a loading flag set so that its own property changes do not wipe the pending or
 * failure messages. Editing Enabled, SelectedAddress or Port clears those messages. Without a
 * settings source, the screen stays unavailable and Save and Reload do nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class PhoneThrottleSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Sentinel that is always the first entry of Addresses; saving while it is selected writes a
    /// null host.
    /// </summary>
    public const string AutomaticAddress = "Choose automatically";

    private readonly IPhoneThrottleSettings? _settings;
    /// <summary>
    /// True only while Reload assigns properties, so the change handlers skip ClearAnswers.
    /// </summary>
    private bool _loading;
    private RelayCommand? _saveCommand;

    [ObservableProperty] private bool _isAvailable;
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _selectedAddress = AutomaticAddress;
    [ObservableProperty] private int _port = 5443;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _pendingText = string.Empty;
    [ObservableProperty] private string _failureText = string.Empty;

    public PhoneThrottleSettingsViewModel()
        : this(settings: null)
    {
    }

    public PhoneThrottleSettingsViewModel(IPhoneThrottleSettings? settings)
    {
        _settings = settings;
        Addresses = new ObservableCollection<string>();

        if (settings is null)
        {
            IsAvailable = false;
            // Sets the backing fields directly, so no change notifications or partial handlers run
            // during construction.
            _statusText = "This copy of RenvaTor cannot read the phone throttle setting.";
            _selectedAddress = AutomaticAddress;
            return;
        }

        IsAvailable = true;
        Reload();
    }

    public ObservableCollection<string> Addresses { get; }

    public bool HasPendingText => !string.IsNullOrEmpty(PendingText);

    public bool HasFailureText => !string.IsNullOrEmpty(FailureText);

    public IRelayCommand SaveCommand => _saveCommand ??= new RelayCommand(Save);

    /// <summary>
    /// Any user edit makes the last save outcome stale, so both messages are cleared.
    /// </summary>
    partial void OnEnabledChanged(bool value) => ClearAnswers();
    partial void OnSelectedAddressChanged(string value) => ClearAnswers();
    partial void OnPortChanged(int value) => ClearAnswers();
    /// <summary>
    /// HasPendingText is computed, so it needs its own notification whenever PendingText changes.
    /// </summary>
    partial void OnPendingTextChanged(string value) => OnPropertyChanged(nameof(HasPendingText));
    partial void OnFailureTextChanged(string value) => OnPropertyChanged(nameof(HasFailureText));

    private void ClearAnswers()
    {
        if (_loading)
        {
            return;
        }

        PendingText = string.Empty;
        FailureText = string.Empty;
    }

    /// <summary>
    /// Stores the chosen setting. The automatic address stores no host. The served address changes
    /// only on the next start, which the pending text says; a failed write keeps the stored value
    /// and shows why.
    /// </summary>
    private void Save()
    {
        if (_settings is null)
        {
            return;
        }

        try
        {
            _settings.Write(new PhoneThrottleSetting(
                Enabled,
                SelectedAddress == AutomaticAddress ? null! : SelectedAddress,
                Port));
        }
        catch (Exception ex)
        {
            FailureText = "The phone throttle setting could not be saved: " + ex.Message;
            return;
        }

        // Rereading shows the values as stored rather than as typed. Any exception from Read or
        // Addresses here leaves Save before the pending text is set.
        Reload();
        PendingText = "Saved. Restart RenvaTor to serve phones with this setting.";
    }

    private void Reload()
    {
        if (_settings is null)
        {
            return;
        }

        // Reset in finally so that an exception from Read or Addresses cannot leave ClearAnswers
        // permanently disabled.
        _loading = true;
        try
        {
            var saved = _settings.Read();
            var addresses = _settings.Addresses();

            Addresses.Clear();
            // The automatic entry is added first, and the reported addresses follow in the order
            // returned.
            Addresses.Add(AutomaticAddress);
            foreach (var address in addresses)
            {
                Addresses.Add(address);
            }

            Enabled = saved.Enabled;
            Port = saved.Port;
            var host = saved.Host;
            SelectedAddress = host is not null && Addresses.Contains(host, StringComparer.Ordinal)
                ? host
                : AutomaticAddress;
            StatusText = Describe(saved, addresses, _settings.CurrentAddress);
        }
        finally
        {
            _loading = false;
        }
    }

    private static string Describe(
        PhoneThrottleSetting saved,
        IReadOnlyList<string> addresses,
        string? current)
    {
        // Checks run in priority order. A live serving address wins even if the saved setting is
        // now off, then the disabled case, then no reachable addresses, and otherwise enabled but
        // not served in this run.
        if (current is not null)
        {
            return $"Phones are being served at {current}. Open that address in a phone's " +
                   "browser on the same network, accept the certificate once, and enter the " +
                   "code from Crew Management.";
        }

        if (!saved.Enabled)
        {
            return "Phone throttles are not being offered. Turn them on and restart RenvaTor " +
                   "to serve them.";
        }

        if (addresses.Count == 0)
        {
            return "This computer has no network address a phone could reach, so nothing is " +
                   "being served. Connect it to the same network as the phones.";
        }

        return "Phone throttles are not being served by this start. Save the setting and " +
               "restart RenvaTor.";
    }
}
