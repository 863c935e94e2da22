namespace NorraTia.App.ViewModels;

/// <summary>An authoring action the editor refused because the surface is live.</summary>
public sealed record LiveModeRefusal(string Operation)
{
    /// <summary>The sentence the status line shows.</summary>
    public string Text => $"{Operation} is not possible while the switchboard is live. Switch to Edit to change the layout.";
}
