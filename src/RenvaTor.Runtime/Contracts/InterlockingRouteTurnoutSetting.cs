namespace RenvaTor.Runtime.Contracts;

/// <summary>Turnout points required before a route may finish.</summary>
public sealed record InterlockingRouteTurnoutSetting(string TurnoutId, string Position);
