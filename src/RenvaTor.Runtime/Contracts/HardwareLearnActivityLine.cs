/*
 * Immutable activity entry; as a record, equal when all seven fields match.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

public sealed record HardwareLearnActivityLine(
    long Sequence,
    DateTimeOffset AtUtc,
    Guid ConnectionId,
    string ProtocolId,
    string Kind,
    string ProtocolAddress,
    string Evidence);
