/*
 * Immutable record pairing a connection identifier with a name, equal when both match.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalControlBlockEnd(
    Guid ConnectionId,
    string Name);
