namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The member names a block's stop or brake marker row may hold in the runtime block configuration.
/// </summary>
internal static class OrganizationRuntimeConfigRepository
{
    /// <summary>The marker members the block editor writes.</summary>
    internal static readonly string[] BlocksFields =
    [
        "id", "type", "alignment", "parentIndicatorId", "direction", "distanceMm", "rampMm", "anchor",
        "allowedTrainIds", "allowedClassifications", "allowedScheduleIds", "positionFormula",
        "scheduledStopOnly", "reset", "conditioned",
    ];

    /// <summary>The members a measured marker is indexed by for movement authority.</summary>
    internal static readonly string[] MoveAuthorityIndexedFields = ["EdgeId", OrganizationBlockMeasurementPair.RoleName];
}
