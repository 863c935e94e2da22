namespace RenvaTor.Runtime.Core;

/// <summary>
/// The one text form an automation object's identity is saved and compared under: the Guid's
/// lower-case "D" spelling, the form the checkpoint lineage reads back exactly.
/// </summary>
internal static class AutomationPortableIdentity
{
    internal static string Canonical(Guid id) => id.ToString("D");
}
