using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;
using System;
using System.Globalization;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>One engine in the Drive tab's engine picker: its name, whether
/// it's on the layout, and whether it is moving. Holds the engine's
/// <see cref="DriveTrain"/> in a mutable property so a row can be updated
/// in place.
/// </summary>
public sealed partial class DriveEngineRow : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Name), nameof(IsPlaced), nameof(IsMoving),
        nameof(StateText), nameof(HasLaps), nameof(LapText))]
    private DriveTrain _train;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WhereText))]
    private string? _blockName;

    public DriveEngineRow(DriveTrain train, string? blockName)
    {
        // Sets both fields through the generated properties, so the constructor and later in-place
        // refreshes run the same path.
        Update(train, blockName);
    }

    /// <summary>Which train this row is about.</summary>
    public Guid TrainId => Train.TrainId;

    /// <summary>The engine's name, for the picker.</summary>
    public string Name => Train.Name;

    /// <summary>Whether the engine is on the layout at all.</summary>
    public bool IsPlaced => Train.Placed;

    /// <summary>Whether the engine is moving.</summary>
    public bool IsMoving => Train.IsMoving;

    /// <summary>Where the engine is — which block it's in, if it's on the
    /// layout.</summary>
    public string WhereText =>
        Train.Placed
            ? (string.IsNullOrEmpty(BlockName) ? "On the layout" : $"In {BlockName}")
            : "Not on the layout";

    /// <summary>Whether the engine is moving and in which direction, or
    /// standing; empty when it isn't on the layout.</summary>
    public string StateText =>
        Train.Placed
            ? (Train.IsMoving
                ? (Train.Forward ? "Moving forward" : "Moving in reverse")
                : "Standing")
            : "";

    /// <summary>Whether the engine has any lap record at all.</summary>
    public bool HasLaps => Train.Lap is not null;

    /// <summary>This engine's lap counter and last lap — empty when the
    /// engine has no lap record (<see cref="HasLaps"/> is the same
    /// predicate).</summary>
    public string LapText
    {
        get
        {
            if (Train.Lap is not { } lap)
            {
                return "";
            }

            // A lap record without a last time still shows the counter, for example before the
            // first lap has finished.
            return lap.LastLapMilliseconds is not { } last
                ? $"Laps: {Count(lap.Laps)}"
                : $"Laps: {Count(lap.Laps)}, last lap {LapTime(last)}";
        }
    }

    /// <summary>Whole minutes and seconds, rounded to the nearest
    /// second.</summary>
    public static string LapTime(long milliseconds)
    {
        // Negative durations are clamped to zero before rounding, so a bad clock reading shows
        // 00:00 rather than a minus sign. Midpoints round up: 89500 ms gives 90 s, shown as 01:30.
        long secs = (long)Math.Round(Math.Max(0, milliseconds) / 1000.0, MidpointRounding.AwayFromZero);
        // Minutes are not wrapped at 60, so 3725 s reads 62:05. Invariant culture keeps the colon
        // fixed whatever the operator's locale.
        return string.Create(CultureInfo.InvariantCulture, $"{secs / 60:00}:{secs % 60:00}");
    }

    /// <summary>
    /// Current culture adds group separators, so 1234 laps reads 1,234 in English locales.
    /// </summary>
    private static string Count(int laps) => laps.ToString("N0", CultureInfo.CurrentCulture);

    public void Update(DriveTrain train, string? blockName)
    {
        Train = train;
        BlockName = blockName;
        // Raised explicitly because WhereText also depends on Train.Placed, which the Train
        // property's change notifications do not cover; without it, a placement change with the
        // same block name would leave the text stale.
        OnPropertyChanged(nameof(WhereText));
    }
}

/// <summary>One end of a block that the operator can pick as the end behind
/// the train. <see cref="Label"/> is the displayed text;
/// <see cref="ConnectionId"/> is the end's connection id.
/// <see cref="ToString"/> returns <see cref="Label"/> as well.</summary>
public sealed record DriveBlockEndChoice(Guid ConnectionId, string Name)
{
    public string Label => $"The {Name} end is behind it";

    /// <summary>
    /// Overridden so a list showing the record directly displays the label rather than the record's
    /// member dump.
    /// </summary>
    public override string ToString() => Label;
}
