using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Prepared/current route order converted into a conductor-authored order.
/// </summary>
public sealed record SimulationConductorFreightOrder(
    Guid OrderId,
    int LegIndex,
    string Action,
    Guid CutId,
    ImmutableArray<Guid> CarIds,
    Guid EdgeId,
    double OffsetMm,
    string Instructions);

/// <summary>
/// Completion evidence for one order with the exact move Track emitted.
/// </summary>
public sealed record SimulationConductorFreightProgress(
    SimulationConductorFreightOrder Order,
    long? CompletedMoveSequence);

/// <summary>
/// Fixed route order chosen and issued by one yard conductor.
/// </summary>
public sealed record SimulationConductorFreightPlan(
    ImmutableArray<SimulationConductorFreightOrder> Orders);

/// <summary>
/// Persisted conductor-authored switching work. Move facts are removed here;
/// Inventory and Track supply continuation and reload evidence.
/// </summary>
public sealed record SimulationConductorFreightWork(
    ImmutableArray<SimulationConductorFreightProgress> Orders,
    int? ActiveLegIndex)
{
    /// <summary>
    /// Returning sits outside the positional constructor, so it defaults to false, is not
    /// deconstructed, and must be set by initializer or with-expression; it still takes part in
    /// record equality.
    /// </summary>
    public bool Returning { get; init; }
}

/// <summary>
/// Raw, synchronous Physical boundary for conductor-authored freight
/// switching. Track animates an order; Inventory remains the sole owner of
/// cars and completion.
/// </summary>
public static class SimulationConductorFreightProtocol
{
    /// <summary>
    /// Store the complete validated order list. Completion is final.
    /// Destructive—boundary.
    /// </summary>
    public const string SaveOrders = "save-conductor-orders";

    /// <summary>
    /// Open a laden cut-away pull. Destructive—boundary.
    /// </summary>
    public const string Begin = "begin-conductor-switching";

    /// <summary>
    /// Execute the ordered setdown/pull at the current route edge.
    /// Destructive—boundary.
    /// </summary>
    public const string Execute = "execute-conductor-order";

    /// <summary>
    /// Turn the locomotive at the final stop and start the return journey.
    /// Destructive—boundary.
    /// </summary>
    public const string Return = "return-conductor-stop";

    /// <summary>
    /// Close the open switching episode. Destructive—boundary.
    /// </summary>
    public const string Finish = "finish-conductor-switching";

    /// <summary>
    /// Constants are compiled into calling assemblies, so changing these values requires rebuilding
    /// every caller.
    /// </summary>
    public const int OriginLegIndex = -1;
    public const int MaximumOrders = 32;
    /// <summary>
    /// 1 &lt;&lt; 10 is 1024 car references.
    /// </summary>
    public const int MaximumCarReferences = 1 << 10;

    /// <summary>
    /// Matching uses ordinal, case-sensitive string equality against the five action names, so a
    /// differently cased name or a null action returns false.
    /// </summary>
    public static bool IsAction(string action) =>
        action is SaveOrders or Begin or Execute or Return or Finish;
}
