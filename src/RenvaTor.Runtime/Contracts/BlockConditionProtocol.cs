namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// What a refusal that came out of a block on the way's condition is called. There is one
/// refusal for the same reason there is one for each control, and one per place the train
/// can be running: so that the wording the operator reads is chosen by the place the train
/// is running on, and never by the condition it is refused over.
/// </summary>
public static class BlockConditionProtocol
{
    /// <summary>
    /// The block on the way may be entered only while its condition is met. The reading was
    /// taken and the condition is not met, so this is not intermittent.
    /// </summary>
    public const string ReservationFalse = "route_path_block_condition_false";

    /// <summary>
    /// The block on the way may be entered only while its condition is met, and the reading
    /// it takes part in was refused or unavailable, so it was not met.
    /// </summary>
    public const string ReservationUnknown = "route_path_block_condition_unknown";

    /// <summary>
    /// The word a refusal out of a block on the way's condition was made with, when the train
    /// was running the route on the simulation.
    /// </summary>
    public const string SimulationFalse = "simulation_schedule_block_condition_false";
    /// <summary>
    /// IsWaiting lists all four schedule words by name, so a new schedule word must be added there
    /// too.
    /// </summary>
    public const string SimulationUnknown = "simulation_schedule_block_condition_unknown";

    /// <summary>
    /// The same words, when the train was running it with the physical drivers.
    /// </summary>
    public const string PhysicalFalse = "native_physical_schedule_block_condition_false";
    /// <summary>
    /// Physical returns this for ReservationUnknown.
    /// </summary>
    public const string PhysicalUnknown = "native_physical_schedule_block_condition_unknown";

    /// <summary>
    /// Turns a reservation refusal into the simulation's waiting reason. Any other refusal gives
    /// null, so callers must handle null before using the result.
    /// </summary>
    public static string? Simulation(string refusal) => refusal switch
    {
        ReservationFalse => SimulationFalse,
        ReservationUnknown => SimulationUnknown,
        _ => null,
    };

    /// <summary>
    /// Same mapping for physical runs. Keeping it separate lets the wording follow where the train
    /// runs, not which condition refused it.
    /// </summary>
    public static string? Physical(string refusal) => refusal switch
    {
        ReservationFalse => PhysicalFalse,
        ReservationUnknown => PhysicalUnknown,
        _ => null,
    };

    /// <summary>True for the words either driver writes while it is hanging a train at the
    /// junction on purpose. A condition that reads false, or that could not be read, is that
    /// too: the train is waiting on its reading rather than having arrived wrong.</summary>
    public static bool IsWaiting(string reason) =>
        reason is SimulationFalse or SimulationUnknown or PhysicalFalse or PhysicalUnknown;

    /// <summary>What a token reads aloud as, full sentence.</summary>
    public static string? Words(string token) => token switch
    {
        ReservationFalse => "A block on the way may be entered only while its condition is met, and it is not met now. Set it again once the condition is met.",
        ReservationUnknown => "RenvaTor cannot tell yet whether the condition of a block on the way is met, so it was not held. Set it again once what the condition reads is known.",
        _ => null,
    };
}
