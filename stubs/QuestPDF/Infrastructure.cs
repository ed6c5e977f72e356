// Part of the QuestPDF stand-in (see Settings.cs).
namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

public enum Unit { Point, Millimetre }

/// <summary>A slot in the layout that takes one element; the Fluent extensions fill it.</summary>
public interface IContainer { }

public interface IDocumentContainer
{
    void Page(Action<Fluent.PageDescriptor> handler);
}

/// <summary>What a text is drawn with; a value left null is taken from the page's default.</summary>
public sealed class TextStyle
{
    internal string? Family { get; set; }
    internal float? Size { get; set; }
    internal bool? IsBold { get; set; }
    internal bool? IsItalic { get; set; }
    internal string? Color { get; set; }

    public TextStyle FontFamily(string family) => With(s => s.Family = family);
    public TextStyle FontSize(float size) => With(s => s.Size = size);

    private TextStyle With(Action<TextStyle> change)
    {
        var copy = (TextStyle)MemberwiseClone();
        change(copy);
        return copy;
    }

    /// <summary>This style with what it leaves open taken from under.</summary>
    internal TextStyle Over(TextStyle under) => new()
    {
        Family = Family ?? under.Family, Size = Size ?? under.Size, IsBold = IsBold ?? under.IsBold,
        IsItalic = IsItalic ?? under.IsItalic, Color = Color ?? under.Color,
    };

    internal static float Points(float value, Unit unit) => unit == Unit.Millimetre ? value * 72f / 25.4f : value;
}
