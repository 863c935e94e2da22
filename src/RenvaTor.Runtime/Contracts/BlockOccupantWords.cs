namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The sentence the block says about a train whose detector still reads clear, which detection alone cannot
/// prove. Kept as pure words so every caller speaks the same sentence.
/// </summary>
public static class BlockOccupantWords
{
    /// <summary>
    /// The train text is inserted untrimmed and unchecked, exactly as the caller passes it.
    /// </summary>
    public static string DetectorReadsClear(string train) =>
        $"Occupied by {train}; its detector reads clear.";
}
