using System.Reflection;
using PdfSharpCore.Fonts;

namespace RenvaTor.Runtime.Core.Paperwork;

/// <summary>
/// Resolves every family the paperwork names to Noto Sans, so layout and the glyph check use one
/// face. The face is taken from a NotoSans-Regular.ttf / NotoSans-Bold.ttf embedded in this
/// assembly when there is one, else from the system font folders (Noto Sans, or failing that a
/// like sans face: DejaVu Sans, Liberation Sans, Arial); with none, rendering fails with
/// paperwork_font_missing. A missing bold face is simulated from the regular one.
/// </summary>
internal sealed class CrewPaperworkFontResolver : IFontResolver
{
    internal const string FamilyName = "Noto Sans";
    private const string RegularFace = "NotoSans-Regular";
    private const string BoldFace = "NotoSans-Bold";

    internal static CrewPaperworkFontResolver Instance { get; } = new();

    private readonly object gate = new();
    private readonly Dictionary<string, byte[]?> faces = new(StringComparer.Ordinal);

    private static readonly string[] Folders =
    [
        "/usr/share/fonts/truetype/noto",
        "/usr/share/fonts/truetype/dejavu",
        "/usr/share/fonts/truetype/liberation",
        "/usr/share/fonts/noto",
        "/usr/share/fonts/opentype/noto",
        "/usr/share/fonts/google-noto",
        "/usr/local/share/fonts",
        "/Library/Fonts",
        "/System/Library/Fonts/Supplemental",
        Under(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts"),
        Under(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
    ];

    /// <summary>A folder under a special folder, or empty when this system has no such folder.</summary>
    private static string Under(string root, params string[] parts) =>
        string.IsNullOrEmpty(root) ? "" : Path.Combine([root, .. parts]);

    private CrewPaperworkFontResolver()
    {
    }

    public string DefaultFontName => FamilyName;

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        if (isBold && Face(BoldFace) is not null)
        {
            return new FontResolverInfo(BoldFace, false, isItalic);
        }
        return new FontResolverInfo(RegularFace, isBold, isItalic);
    }

    public byte[] GetFont(string faceName)
        => Face(faceName) ?? throw new CrewPaperworkRenderException(CrewPaperworkReasons.FontMissing);

    /// <summary>The regular face's bytes, the ones the glyph check reads.</summary>
    internal byte[] Regular() => GetFont(RegularFace);

    private byte[]? Face(string faceName)
    {
        lock (gate)
        {
            if (!faces.TryGetValue(faceName, out var bytes))
            {
                bytes = Embedded(faceName) ?? Installed(faceName);
                faces[faceName] = bytes;
            }
            return bytes;
        }
    }

    private static byte[]? Embedded(string faceName)
    {
        var assembly = typeof(CrewPaperworkFontResolver).Assembly;
        var name = assembly.GetManifestResourceNames()
            .FirstOrDefault(resource => resource.EndsWith(faceName + ".ttf", StringComparison.OrdinalIgnoreCase));
        if (name is null)
        {
            return null;
        }
        using var stream = assembly.GetManifestResourceStream(name);
        if (stream is null)
        {
            return null;
        }
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>The installed files tried for each face, Noto first.</summary>
    private static readonly Dictionary<string, string[]> InstalledNames = new(StringComparer.Ordinal)
    {
        [RegularFace] = ["NotoSans-Regular.ttf", "DejaVuSans.ttf", "LiberationSans-Regular.ttf", "arial.ttf", "Arial.ttf"],
        [BoldFace] = ["NotoSans-Bold.ttf", "DejaVuSans-Bold.ttf", "LiberationSans-Bold.ttf", "arialbd.ttf", "Arial Bold.ttf"],
    };

    private static byte[]? Installed(string faceName)
    {
        foreach (var name in InstalledNames.GetValueOrDefault(faceName) ?? [faceName + ".ttf"])
        {
            if (Installed(faceName, name) is { } bytes)
            {
                return bytes;
            }
        }
        return null;
    }

    private static byte[]? Installed(string faceName, string fileName)
    {
        foreach (var folder in Folders)
        {
            if (string.IsNullOrEmpty(folder))
            {
                continue;
            }
            var path = Path.Combine(folder, fileName);
            try
            {
                if (File.Exists(path))
                {
                    return File.ReadAllBytes(path);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // An unreadable copy is passed over for the next folder.
            }
        }
        return null;
    }
}
