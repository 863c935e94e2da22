namespace RenvaTor.Runtime.Contracts;

/// <summary>One shared or controller-wide restored obligation by authorisation id.</summary>

public sealed record PhysicalStartupBlock(Guid Id, string Name);
