// Part of the QuestPDF stand-in (see Settings.cs).
namespace QuestPDF.Helpers;

/// <summary>A page's width and height in points.</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}

public static class Colors
{
    public static class Grey
    {
        public const string Medium = "#9E9E9E";
        public const string Lighten2 = "#E0E0E0";
    }
}
