/*
 * Immutable record of an acknowledged braking command: target locomotive, connection and address,
 * speed step, direction and confirmation flags.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record BrakingCommandOutcome(
    Guid AcknowledgementId,
    long ControlGeneration,
    Guid LocomotiveId,
    Guid ConnectionId,
    int Address,
    int SpeedStep,
    bool Forward,
    DateTimeOffset AcknowledgedAtUtc,
    bool StateConfirmed,
    bool AlreadySatisfied);
