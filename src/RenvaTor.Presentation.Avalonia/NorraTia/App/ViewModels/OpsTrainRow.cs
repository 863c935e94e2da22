using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One train on the operate console: the name it is assigned under, its live speed and direction
/// where telemetry reports them, the throttle the operator sets, and its function keys F0 to F28.
/// </summary>
public sealed partial class OpsTrainRow : ObservableObject
{
    /// <summary>The function numbers the console offers, F0 through F28.</summary>
    public const int FunctionCount = 29;

    /// <summary>An assigned train that live telemetry has not reported yet.</summary>
    public OpsTrainRow(Guid trainId, string name)
    {
        TrainId = trainId;
        _name = name;
        for (var number = 0; number < FunctionCount; number++)
            Functions.Add(new OpsFunctionButton(trainId, number, "F" + number));
    }

    /// <summary>A train first seen in live telemetry.</summary>
    public OpsTrainRow(OpsTrainState train)
        : this(train.TrainId, train.Name)
    {
        ApplyLiveTelemetry(train);
    }

    public Guid TrainId { get; }

    public ObservableCollection<OpsFunctionButton> Functions { get; } = new();

    [ObservableProperty]
    private string _name;

    /// <summary>The speed step to apply; live telemetry replaces it.</summary>
    [ObservableProperty]
    private int _speed;

    /// <summary>"Forward" or "Reverse"; empty while the live direction is unknown.</summary>
    [ObservableProperty]
    private string _direction = string.Empty;

    [ObservableProperty]
    private bool _hasLiveTelemetry;

    [ObservableProperty]
    private Guid? _blockId;

    [ObservableProperty]
    private OpsTrainTag? _tag;

    [ObservableProperty]
    private bool _canSetThrottle;

    [ObservableProperty]
    private bool _canSetFunction;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApplyThrottle))]
    private bool _canEmergencyStop;

    /// <summary>Throttle needs the throttle capability; a speed of 1 asks for an emergency stop.</summary>
    public bool CanApplyThrottle => CanSetThrottle || (Speed == 1 && CanEmergencyStop);

    partial void OnCanSetThrottleChanged(bool value) => OnPropertyChanged(nameof(CanApplyThrottle));
    partial void OnSpeedChanged(int value) => OnPropertyChanged(nameof(CanApplyThrottle));

    public void SetCapabilities(bool canSetThrottle, bool canSetFunction, bool canEmergencyStop)
    {
        CanSetThrottle = canSetThrottle;
        CanSetFunction = canSetFunction;
        CanEmergencyStop = canEmergencyStop;
    }

    /// <summary>An assignment's name replaces the shown name; live data never renames an assigned train.</summary>
    public void ApplyAssignmentName(string name) => Name = name;

    public void ApplyLiveTelemetry(OpsTrainState train)
    {
        Speed = train.Speed;
        Direction = train.Direction ?? string.Empty;
        BlockId = train.BlockId;
        HasLiveTelemetry = true;
    }

    /// <summary>Without a report the direction is unknown again, so no throttle is sent in a guessed direction.</summary>
    public void ClearLiveTelemetry()
    {
        Direction = string.Empty;
        BlockId = null;
        HasLiveTelemetry = false;
    }

    /// <summary>Reads "Forward" or "Reverse" (any case); anything else is an unknown direction.</summary>
    public static bool TryParseDirection(string? text, out Direction direction)
    {
        if (string.Equals(text, "Forward", StringComparison.OrdinalIgnoreCase))
        {
            direction = Domain.Enums.RenvaTor.Direction.Forward;
            return true;
        }
        if (string.Equals(text, "Reverse", StringComparison.OrdinalIgnoreCase))
        {
            direction = Domain.Enums.RenvaTor.Direction.Reverse;
            return true;
        }
        direction = default;
        return false;
    }
}
