/*
 * Turns conductor stops into validated destination choices and keeps one editable row per car.
 * When a user picks a different destination through the Destination setter, the row reports back
 * to the editor. The editor later pushes title, destination and invalid state into the row through
 * Bind, which does not re-enter that callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;
using System.Globalization;

namespace NorraTia.App.ViewModels;

public sealed record YardmasterBuildStopChoice(
    int LegIndex,
    Guid BlockId,
    string Name,
    string Title)
{
    public static YardmasterBuildStopChoice? From(SimulationConductorStop? stop)
    {
        // Returns null for a stop without a block, with a negative leg, or with a blank, overlong
        // or control-character name.
        if (stop is null ||
            stop.BlockId == Guid.Empty ||
            stop.LegIndex < 0 ||
            string.IsNullOrWhiteSpace(stop.Name) ||
            stop.Name.Length > 1024 ||
            stop.Name.Any(char.IsControl))
        {
            return null;
        }

        // Name keeps its original spacing, while Title trims it and numbers the stop from one; for
        // example leg index 2 with name " Ash Yard " gives "Ash Yard · stop 3".
        return new YardmasterBuildStopChoice(
            stop.LegIndex,
            stop.BlockId,
            stop.Name,
            stop.Name.Trim() + " · stop " + (stop.LegIndex + 1).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Matches on leg and block only, so two choices with different names still count as the same
    /// destination.
    /// </summary>
    public bool SameDestination(int legIndex, Guid blockId)
    {
        return LegIndex == legIndex && BlockId == blockId;
    }
}

public sealed class YardmasterBuildCarRow : ViewModelBase
{
    private readonly YardmasterBuildEditor editor;
    private string title;
    private YardmasterBuildStopChoice? destination;

    public YardmasterBuildCarRow(
        YardmasterBuildEditor editor,
        Guid carId,
        string title,
        YardmasterBuildStopChoice? destination)
    {
        this.editor = editor;
        CarId = carId;
        this.title = title;
        this.destination = destination;
    }

    public Guid CarId { get; }

    public string Title
    {
        get => title;
        internal set => SetProperty(ref title, value);
    }

    public YardmasterBuildStopChoice? Destination
    {
        get => destination;
        set
        {
            // SetProperty compares with record value equality and returns false for an equal
            // choice, so picking the same stop again does not notify the editor.
            if (SetProperty(ref destination, value))
            {
                editor.OnCarDestinationEdited(this);
            }
        }
    }

    public bool IsAssigned => destination is not null;

    /// <summary>
    /// Only Bind changes this flag, and it raises the change itself because this plain
    /// auto-property does not.
    /// </summary>
    public bool IsInvalid { get; private set; }

    public string DestinationTitle =>
        IsInvalid
            ? "Invalid destination. Reassign this car to an actual Engineer stop."
            : destination?.Title ?? "Unassigned";

    internal void Bind(
        string title,
        YardmasterBuildStopChoice? destination,
        bool invalid)
    {
        Title = title;
        // Record equality here skips the property change when the editor passes back an equal
        // choice.
        if (!Equals(this.destination, destination))
        {
            // Writes the field through SetProperty rather than the Destination setter, so a rebind
            // raises the change without calling editor.OnCarDestinationEdited again.
            SetProperty(ref this.destination, destination, nameof(Destination));
        }

        if (IsInvalid != invalid)
        {
            IsInvalid = invalid;
            OnPropertyChanged(nameof(IsInvalid));
        }

        // Raised on every bind because both values derive from destination and IsInvalid.
        OnPropertyChanged(nameof(IsAssigned));
        OnPropertyChanged(nameof(DestinationTitle));
    }
}
