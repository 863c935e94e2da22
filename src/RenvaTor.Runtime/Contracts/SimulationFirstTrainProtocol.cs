namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Stable protocol rows for the simulation first-train command.
/// </summary>
public static class SimulationFirstTrainProtocol
{
    /// <summary>Occupancy action wire name.</summary>
    public const string PlaceAction = "place-first-train";

    /// <summary>A train was placed on a free block area.</summary>
    public const string Placed = "placed";

    /// <summary>Another train already occupies that block; nothing changed.</summary>
    public const string AlreadyPlaced = "already_placed";

    /// <summary>The operating date has no trains; the command places nothing.</summary>
    public const string NoTrains = "no_trains";

    /// <summary>No free area in the named block fits the train's length.</summary>
    public const string NoFit = "no_fit";

    /// <summary>Diagnostics reason when the operating date has no trains.</summary>
    public const string NoTrainsReason = "simulation_first_train_no_trains";

    /// <summary>Diagnostics reason when no block area fits the train.</summary>
    public const string NoFitReason = "simulation_first_train_no_fit";

    /// <summary>Maximum message length reported to clients.</summary>
    public const int MaximumMessageLength = 600;

    /// <summary>
    /// True only for the four status wire names; the reason strings and PlaceAction are not
    /// statuses. Comparison is ordinal and case-sensitive, so "Placed" fails, and null returns
    /// false. A new status constant must be added here too.
    /// </summary>
    public static bool IsStatus(string value) =>
        value == Placed || value == AlreadyPlaced || value == NoTrains
        || value == NoFit;
}
