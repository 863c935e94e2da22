using RenvaTor.Runtime.Contracts;

namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>
/// Reads the lamp word a live panel-control observation carries ("off", "on", "red",
/// "flashing green", …) into the lamp a board draws and the words that say what it shows.
/// </summary>
public static class BoardLampReading
{
    /// <summary>
    /// No lamp word gives no lamp and no words. A word the lamp protocol does not accept gives no
    /// lamp, and words naming what was reported, so a wrong reading is never drawn as dark.
    /// </summary>
    public static (LampState? Lamp, string? Reading) Read(string? lamp)
    {
        if (lamp is null)
        {
            return (null, null);
        }
        if (!PanelControlObservation.TryParseLamp(lamp, out bool lit, out string? colour, out bool flash))
        {
            return (null, "Lamp reading not understood: " + lamp.Trim());
        }
        string words = !lit
            ? "Lamp dark"
            : "Lamp " + (flash ? "flashing" : "lit") + (colour is null ? "" : " " + colour);
        return (new LampState(lit, colour, flash), words);
    }
}
