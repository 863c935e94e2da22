namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// The colour tokens the schematic IR carries: <c>#RGB</c>, <c>#RRGGBB</c> or <c>#AARRGGBB</c>
/// hex, the forms the palette's colour parser reads.
/// </summary>
public static class SvgColorToken
{
    public static bool IsValid(string? token)
    {
        if (string.IsNullOrEmpty(token) || token[0] != '#') return false;
        var digits = token.Length - 1;
        if (digits is not (3 or 6 or 8)) return false;
        for (var i = 1; i < token.Length; i++)
        {
            if (!Uri.IsHexDigit(token[i])) return false;
        }
        return true;
    }
}
