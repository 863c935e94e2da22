namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The member a measured block marker carries to name its role in a measurement pair, and the
/// reason a marker with an unknown role is refused for.
/// </summary>
internal static class OrganizationBlockMeasurementPair
{
    internal const string RoleName = "MeasurementRole";
    internal const string RoleInvalid = "organization_block_measurement_role_invalid";
}
