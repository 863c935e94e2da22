namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The one representation used wherever a drawn block's name is uttered. A bare name gets "Block" put in
/// front of it; a name that already is or starts with the word "Block" is left as drawn (trimmed).
/// </summary>
public static class BlockNamePhrase
{
    public static string Of(string drawnName)
    {
        ArgumentNullException.ThrowIfNull(drawnName);
        var name = drawnName.Trim();
        // A space must follow "Block", so "Blockhouse" becomes "Block Blockhouse" while "block 7"
        // stays as drawn.
        return name.Equals("Block", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Block ", StringComparison.OrdinalIgnoreCase)
            ? name
            : $"Block {name}";
    }
}
