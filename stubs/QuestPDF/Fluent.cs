// Part of the QuestPDF stand-in (see Settings.cs): the descriptors DebtsPdf fills in.
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = [];

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var doc = new Document();
        handler(doc);
        return doc;
    }

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    public void GeneratePdf(string path)
    {
        using var pdf = new PdfDocument();
        foreach (var page in _pages) Pages.Render(pdf, page);
        pdf.Save(path);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginPoints { get; private set; }
    internal TextStyle Style { get; private set; } = new();
    internal Container HeaderSlot { get; } = new();
    internal Container ContentSlot { get; } = new();
    internal Container FooterSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = TextStyle.Points(value, unit);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    internal ColumnElement Column { get; } = new();
    public IContainer Item() => Column.Add();
    public void Spacing(float value) => Column.Spacing = value;
}

public sealed class RowDescriptor
{
    internal RowElement Row { get; } = new();
    public IContainer RelativeItem(float size = 1) => Row.Add(RowElement.Kind.Relative, size);
    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Row.Add(RowElement.Kind.Constant, TextStyle.Points(size, unit));
    public IContainer AutoItem() => Row.Add(RowElement.Kind.Auto, 0);
}

public sealed class TableDescriptor
{
    internal TableElement Table { get; } = new();
    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Table));
    /// <summary>
    /// Header cells become the table's first rows and are drawn once, like any other row. QuestPDF
    /// instead repeats a table's header at the top of each page the table spans.
    /// </summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new(Table.HeaderCells));
    public IContainer Cell() => TableElement.Add(Table.Cells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement _table;
    internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;
    public void RelativeColumn(float size = 1) => _table.Columns.Add((false, size));
    public void ConstantColumn(float size) => _table.Columns.Add((true, size));
}

public sealed class TableCellDescriptor
{
    private readonly List<Container> _cells;
    internal TableCellDescriptor(List<Container> cells) => _cells = cells;
    public IContainer Cell() => TableElement.Add(_cells);
}

public sealed class TextDescriptor
{
    internal TextElement Text { get; } = new();
    public TextSpanDescriptor Span(string text) => Text.Add(text, pageNumber: false);
    public TextSpanDescriptor CurrentPageNumber() => Text.Add("", pageNumber: true);
}

/// <summary>One run of text; each call changes that run's style.</summary>
public sealed class TextSpanDescriptor
{
    internal TextStyle Style { get; } = new();
    public TextSpanDescriptor FontSize(float size) { Style.Size = size; return this; }
    public TextSpanDescriptor Bold() { Style.IsBold = true; return this; }
    public TextSpanDescriptor Italic() { Style.IsItalic = true; return this; }
    public TextSpanDescriptor FontColor(string color) { Style.Color = color; return this; }
}

/// <summary>What a container can hold: each decoration returns the container inside it.</summary>
public static class ContainerExtensions
{
    private static Container Slot(IContainer c) => (Container)c;

    private static IContainer Pad(IContainer c, float left, float top, float right, float bottom) =>
        Slot(c).Set(new PaddingElement(left, top, right, bottom)).Inner;

    public static IContainer Padding(this IContainer c, float value) => Pad(c, value, value, value, value);
    public static IContainer PaddingTop(this IContainer c, float value) => Pad(c, 0, value, 0, 0);
    public static IContainer PaddingVertical(this IContainer c, float value) => Pad(c, 0, value, 0, value);
    public static IContainer PaddingHorizontal(this IContainer c, float value) => Pad(c, value, 0, value, 0);

    public static IContainer Background(this IContainer c, string color) => Slot(c).Set(new BackgroundElement(color)).Inner;

    public static IContainer Border(this IContainer c, float width) => Slot(c).Set(new BorderElement(width, width, width, width)).Inner;
    public static IContainer BorderTop(this IContainer c, float width) => Slot(c).Set(new BorderElement(0, width, 0, 0)).Inner;

    /// <summary>Colours the border just set; with none, a border of no width that takes it.</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        if (Slot(c).Owner is BorderElement border) { border.Color = color; return c; }
        return Slot(c).Set(new BorderElement(0, 0, 0, 0) { Color = color }).Inner;
    }

    public static IContainer AlignCenter(this IContainer c) => Slot(c).Set(new AlignElement(0.5f)).Inner;
    public static IContainer AlignRight(this IContainer c) => Slot(c).Set(new AlignElement(1f)).Inner;

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        Slot(c).Set(d.Column);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        Slot(c).Set(d.Row);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor();
        handler(d);
        Slot(c).Set(d.Table);
    }

    public static TextSpanDescriptor Text(this IContainer c, string text)
    {
        var t = Slot(c).Set(new TextElement());
        return t.Add(text, pageNumber: false);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var d = new TextDescriptor();
        handler(d);
        Slot(c).Set(d.Text);
    }
}
