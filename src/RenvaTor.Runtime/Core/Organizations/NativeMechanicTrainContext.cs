/*
 * Pairs a train identifier with an immutable equipment list and an optional reason string that
 * defaults to null.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal readonly record struct NativeMechanicTrainContext(
    Guid TrainId,
    ImmutableArray<SimulationConductorEquipment> Equipment,
    string? UnresolvedReason = null);
