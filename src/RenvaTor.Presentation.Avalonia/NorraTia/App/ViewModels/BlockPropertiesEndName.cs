namespace NorraTia.App.ViewModels;

/// <summary>One end of a track block, named the way its drawing shows it: in plain words on the screen,
/// falling back to its coordinates only where nothing else is safe to say.</summary>
public sealed record BlockPropertiesEndName(string Title, string Place)
{
    /// <summary>What the block is walked toward at this end, for the note beside its properties. An end of
    /// track says that plainly.</summary>
    public string Toward =>
        Title.StartsWith("End toward ", StringComparison.Ordinal)
            ? "toward " + Title["End toward ".Length..]
            : "toward the " + char.ToLowerInvariant(Title[0]) + Title[1..];
}
