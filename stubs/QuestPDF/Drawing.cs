// Part of the QuestPDF stand-in (see Settings.cs): the fonts, served to PDFsharp.
using System.Text;
using PdfSharp.Fonts;

namespace QuestPDF.Drawing;

public static class FontManager
{
    internal static readonly FontResolver Resolver = new();

    /// <summary>Registers a TrueType font under the family and style its name table gives.</summary>
    public static void RegisterFontFromStream(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        Resolver.Add(copy.ToArray());
        // PDFsharp keeps the first resolver it is given, so it is set once.
        GlobalFontSettings.FontResolver ??= Resolver;
    }
}

internal sealed class FontResolver : IFontResolver
{
    private readonly Dictionary<string, byte[]> _faces = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _families = [];

    internal string? First => _families.FirstOrDefault();
    internal bool Has(string family) => _families.Contains(family, StringComparer.OrdinalIgnoreCase);

    internal void Add(byte[] font)
    {
        var (family, style) = Names(font);
        _faces[Key(family, style.Contains("Bold"), style.Contains("Italic") || style.Contains("Oblique"))] = font;
        if (!Has(family)) _families.Add(family);
    }

    private static string Key(string family, bool bold, bool italic) => $"{family}|{bold}|{italic}";

    /// <summary>The nearest registered face; bold or italic that it lacks is simulated.</summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        foreach (var (b, i) in new[] { (bold, italic), (bold, false), (false, italic), (false, false) })
            if (_faces.ContainsKey(Key(familyName, b, i)))
                return new FontResolverInfo(Key(familyName, b, i), bold && !b, italic && !i);
        return null;
    }

    public byte[]? GetFont(string faceName) => _faces.GetValueOrDefault(faceName);

    /// <summary>Family (name id 1) and style (name id 2) from the font's Windows name records.</summary>
    private static (string Family, string Style) Names(byte[] f)
    {
        int U16(int o) => f[o] << 8 | f[o + 1];
        int U32(int o) => U16(o) << 16 | U16(o + 2);
        for (int t = 0; t < U16(4); t++)
        {
            int rec = 12 + 16 * t;
            if (Encoding.ASCII.GetString(f, rec, 4) != "name") continue;
            int table = U32(rec + 8), strings = table + U16(table + 4);
            string? family = null, style = null;
            for (int r = 0; r < U16(table + 2); r++)
            {
                int p = table + 6 + 12 * r, id = U16(p + 6);
                if (U16(p) != 3 || id is not (1 or 2)) continue;
                var s = Encoding.BigEndianUnicode.GetString(f, strings + U16(p + 10), U16(p + 8));
                if (id == 1) family ??= s; else style ??= s;
            }
            if (family is not null) return (family, style ?? "");
        }
        throw new ArgumentException("Η γραμματοσειρά δεν είναι TrueType με πίνακα ονομάτων.");
    }
}
