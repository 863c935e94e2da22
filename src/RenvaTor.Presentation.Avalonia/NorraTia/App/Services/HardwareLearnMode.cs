namespace NorraTia.App.Services;

/// <summary>What a learn session does; the engine takes the member name in lower case.</summary>
public enum HardwareLearnMode
{
    Passive,
    Active,
}
