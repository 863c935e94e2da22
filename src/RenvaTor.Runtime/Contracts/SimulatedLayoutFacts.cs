namespace RenvaTor.Runtime.Contracts;

/// <summary>Facts about the loaded simulated layout.</summary>
public sealed record SimulatedLayoutFacts(int Blocks, int Turnouts, int OccupiedBlock);
