using System;

namespace RenvaTor.Runtime.Contracts;

// The conductor performer summary's stops[] view: a service stop's immutable
// identity.
public sealed record SimulationConductorStop(
    int LegIndex,
    Guid BlockId,
    string Name);
