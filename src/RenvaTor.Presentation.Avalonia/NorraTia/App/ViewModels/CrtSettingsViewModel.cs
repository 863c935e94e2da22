using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The CRT look's tuning sliders on the settings screen. Each change is applied to the provider at
/// once; without a provider the sliders show the neutral defaults and are unavailable.
/// </summary>
public sealed partial class CrtSettingsViewModel : ObservableObject
{
    private readonly ICrtSettingsProvider? _provider;
    private bool _loading;

    [ObservableProperty] private double _scanlineIntensity;
    [ObservableProperty] private double _scanlineSpacing;
    [ObservableProperty] private bool _flickerEnabled;
    [ObservableProperty] private double _flickerIntensity;
    [ObservableProperty] private double _vignetteIntensity;

    public CrtSettingsViewModel(ICrtSettingsProvider? provider)
    {
        _provider = provider;
        Load(provider?.Current ?? new CrtSettings());
        if (provider is not null)
        {
            // A change made elsewhere (another window, a reset) is shown here too.
            provider.Changed += (_, _) => Load(provider.Current);
        }
    }

    public bool IsAvailable => _provider is not null;

    /// <summary>What the tuning panel says when the sliders can't take effect: without a provider they
    /// show the neutral defaults only.</summary>
    public string? CrtNotice => IsAvailable
        ? null
        : "CRT tuning isn't available in this copy of RenvaTor; the sliders show the defaults.";

    public bool HasCrtNotice => CrtNotice is not null;

    /// <summary>Puts every slider back to the defaults and applies them at once.</summary>
    [RelayCommand]
    private void ResetCrt()
    {
        Load(CrtSettings.Default);
        Apply();
    }

    private void Load(CrtSettings settings)
    {
        _loading = true;
        try
        {
            ScanlineIntensity = settings.ScanlineIntensity;
            ScanlineSpacing = settings.ScanlineSpacing;
            FlickerEnabled = settings.FlickerEnabled;
            FlickerIntensity = settings.FlickerIntensity;
            VignetteIntensity = settings.VignetteIntensity;
        }
        finally
        {
            _loading = false;
        }
    }

    private void Apply()
    {
        if (_loading || _provider is null) return;
        _provider.Apply(_provider.Current with
        {
            ScanlineIntensity = ScanlineIntensity,
            ScanlineSpacing = ScanlineSpacing,
            FlickerEnabled = FlickerEnabled,
            FlickerIntensity = FlickerIntensity,
            VignetteIntensity = VignetteIntensity,
        });
    }

    partial void OnScanlineIntensityChanged(double value) => Apply();
    partial void OnScanlineSpacingChanged(double value) => Apply();
    partial void OnFlickerEnabledChanged(bool value) => Apply();
    partial void OnFlickerIntensityChanged(double value) => Apply();
    partial void OnVignetteIntensityChanged(double value) => Apply();
}
