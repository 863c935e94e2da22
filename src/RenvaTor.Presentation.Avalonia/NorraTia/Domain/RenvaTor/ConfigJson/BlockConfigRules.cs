namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// Authoring-time surface for the Rules sub-object a Block carries. The flags are
/// non-nullable, so each one always has an explicit true/false value.
/// </summary>
public class BlockConfigRules
{
    /// <summary>
    /// A default bool, so a serialized instance always emits the flag, false when unset.
    /// </summary>
    public bool IsDarkTerritory { get; set; }
}
