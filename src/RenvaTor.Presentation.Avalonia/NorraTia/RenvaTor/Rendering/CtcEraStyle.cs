namespace NorraTia.RenvaTor.Rendering;

/// <summary>A station's CTC era style, which selects its cell skin.</summary>
public enum CtcEraStyle
{
    DigiconGlass,
    Custom,
}
