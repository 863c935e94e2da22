namespace RenvaTor.Runtime.Core;

/// <summary>
/// An exact turnout-state constraint travelling with a claim or pending action:
/// the turnout cell, port and required state that must hold for that claim to
/// advance or for the action to run.
/// </summary>
internal sealed record RuntimeTurnoutConstraint(
    string TurnoutCellId,
    string Port,
    string RequiredState);
