using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// A train the desktop removed by joining it into another: TrainId is the absorbed train and
/// SurvivorTrainId the train it went into. Both ids must be present, and extra members are rejected.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeDesktopTrainRemoval(
    [property: JsonRequired] Guid TrainId,
    [property: JsonRequired] Guid SurvivorTrainId);
