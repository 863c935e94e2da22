namespace RenvaTor.Runtime.Core;

/// <summary>
/// Every deterministic fact the movement advice may reference. The primary constructor takes
/// only the train and whether it is physical; call sites initialise the rest by name.
/// </summary>
internal sealed record TrainMovementCopyFacts(string Train, bool Physical)
{
    /// <summary>
    /// Every optional fact defaults to null or false when a call site leaves it unset. Init-only
    /// setters mean a value can change only at creation or through a with-expression, which makes a
    /// modified copy.
    /// </summary>
    internal string? Block { get; init; }
    internal string? OtherTrain { get; init; }
    internal string? Signal { get; init; }
    internal string? Aspect { get; init; }
    internal string? Connection { get; init; }
    internal decimal? LimitMph { get; init; }
    internal string? Vehicle { get; init; }
    internal string? Rule { get; init; }
    internal int? RuleWork { get; init; }
    internal long? RuleWorldNodes { get; init; }
    internal int? RuleCount { get; init; }
    internal int? VirtualAddress { get; init; }
    internal string? Partner { get; init; }
    /// <summary>
    /// Unlike the nullable facts, the bool flags have no unset state, so an omitted flag reads the
    /// same as an explicit false.
    /// </summary>
    internal bool PartnerArmed { get; init; }
    internal string? PartnerBlock { get; init; }
    internal string? Schedule { get; init; }
    internal string? Description { get; init; }
    internal string? Branches { get; init; }
    internal string? ConditionBlock { get; init; }
    internal int? HeldSeconds { get; init; }
    internal bool BlockDetectorReadsClear { get; init; }
    internal int? ConsistMember { get; init; }
    internal string? ConsistTop { get; init; }
    internal bool ConsistTopIsSlot { get; init; }
    internal string? ContestSender { get; init; }
    internal string? HoldConnection { get; init; }
    internal string? ContestConnection { get; init; }
}
