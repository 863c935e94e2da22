using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>The cars standing on one yard track, for the inventory list.</summary>
public sealed record YardInventoryGroup(string TrackName, IReadOnlyList<YardCar> Cars)
{
    public int Count => Cars.Count;
}
