namespace RenvaTor.Runtime.Core;

/// <summary>
/// The words NPC crew records may use.
/// </summary>
internal static class NpcCrewVocabulary
{
    /// <summary>An era is one of the episode eras, matched exactly; null is no era.</summary>
    internal static bool Era(string? value) => value is not null && NativeEpisodeCatalog.Eras.Contains(value);
}
