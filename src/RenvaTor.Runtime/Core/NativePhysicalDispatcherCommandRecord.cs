/*
 * Holds one dispatcher command entry: issuer, assignment and generation, action on a resource, and
 * acceptance with its reason.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalDispatcherCommandRecord(
    Guid CommandId,
    Guid PrincipalId,
    Guid AssignmentId,
    long AssignmentGeneration,
    DateTimeOffset RecordedAtUtc,
    string Action,
    string ResourceId,
    Guid? TrainId,
    bool Accepted,
    string Reason);
