namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Members an imported (translated) block stop target may carry beyond the native marker members.
/// </summary>
internal static class OrganizationConfigCompatibility
{
    internal static readonly string[] TranslatedBlockStopTargetFields = ["tc", "travelFromEnd", "rampFormula"];
}
