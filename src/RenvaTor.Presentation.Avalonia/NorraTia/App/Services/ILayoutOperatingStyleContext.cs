namespace NorraTia.App.Services;

/// <summary>Gives screens the layout's operating style.</summary>
public interface ILayoutOperatingStyleContext
{
    /// <summary>The layout's operating style name.</summary>
    string OperatingStyle { get; }

    /// <summary>True when the operating style is "Home".</summary>
    bool IsHome => OperatingStyle == "Home";
}
