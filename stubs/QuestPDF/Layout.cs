// Part of the QuestPDF stand-in (see Settings.cs): the plain layout and its pages, drawn with PDFsharp.
using System.Globalization;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>A drawing step with the height it covers, so a page draws only what falls on it.</summary>
internal sealed record Op(float Top, float Bottom, Action<XGraphics> Draw);

/// <summary>What one layout pass measures with and what it leaves behind.</summary>
internal sealed class Ctx(XGraphics measure, TextStyle style, int pageNumber)
{
    private readonly Dictionary<string, XFont> _fonts = [];
    public XGraphics Measure { get; } = measure;
    public TextStyle Style { get; } = style;
    public int PageNumber { get; } = pageNumber;
    public List<Op> Ops { get; } = [];
    /// <summary>Where a page may end: between column items and between table rows.</summary>
    public List<float> Breaks { get; } = [];
    /// <summary>Text lines, which a page break must not cut.</summary>
    public List<(float Top, float Bottom)> Lines { get; } = [];

    public XFont Font(TextStyle s)
    {
        var family = s.Family ?? FontManager.Resolver.First ?? "";
        if (!FontManager.Resolver.Has(family))
        {
            if (Settings.ThrowOnMissingFontFamilies || FontManager.Resolver.First is null)
                throw new InvalidOperationException($"Η γραμματοσειρά «{family}» δεν έχει καταχωριστεί.");
            family = FontManager.Resolver.First;
        }
        var style = (s.IsBold == true ? XFontStyleEx.Bold : 0) | (s.IsItalic == true ? XFontStyleEx.Italic : 0);
        var key = $"{family}|{s.Size}|{style}";
        if (!_fonts.TryGetValue(key, out var font))
            _fonts[key] = font = new XFont(family, s.Size ?? 12, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
        return font;
    }

    public static XColor Color(string? hex)
    {
        if (string.IsNullOrEmpty(hex)) return XColors.Black;
        // Only the six-digit #RRGGBB form is read as meant here, and any alpha is dropped.
        // QuestPDF also accepts the short #RGB form and forms with alpha.
        int v = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber);
        return XColor.FromArgb(v >> 16 & 0xFF, v >> 8 & 0xFF, v & 0xFF);
    }
}

internal abstract class Element
{
    /// <summary>The height this element takes at width w.</summary>
    public abstract float Height(Ctx c, float w);
    /// <summary>The width it needs, at most w; blocks take it all.</summary>
    public virtual float Width(Ctx c, float w) => w;
    /// <summary>Draws into the box; h is at least Height(w).</summary>
    public abstract void Draw(Ctx c, float x, float y, float w, float h);
}

/// <summary>An IContainer: holds one element, empty until a Fluent call fills it.</summary>
internal sealed class Container : Element, IContainer
{
    public Element? Child { get; private set; }
    /// <summary>The decoration this container sits inside, if any.</summary>
    public Element? Owner { get; init; }

    /// <summary>
    /// A second element replaces the first without complaint. QuestPDF throws when a single-child
    /// container is given a second child.
    /// </summary>
    public T Set<T>(T element) where T : Element
    {
        Child = element;
        return element;
    }

    public override float Height(Ctx c, float w) => Child?.Height(c, w) ?? 0;
    public override float Width(Ctx c, float w) => Child?.Width(c, w) ?? 0;
    public override void Draw(Ctx c, float x, float y, float w, float h) => Child?.Draw(c, x, y, w, h);
}

internal abstract class Wrapper : Element
{
    protected Wrapper() => Inner = new Container { Owner = this };
    public Container Inner { get; }
    public override float Height(Ctx c, float w) => Inner.Height(c, w);
    public override float Width(Ctx c, float w) => Inner.Width(c, w);
    public override void Draw(Ctx c, float x, float y, float w, float h) => Inner.Draw(c, x, y, w, h);
}

internal sealed class PaddingElement(float left, float top, float right, float bottom) : Wrapper
{
    public override float Height(Ctx c, float w) => Inner.Height(c, w - left - right) + top + bottom;
    public override float Width(Ctx c, float w) => Inner.Width(c, w - left - right) + left + right;
    public override void Draw(Ctx c, float x, float y, float w, float h) =>
        Inner.Draw(c, x + left, y + top, w - left - right, h - top - bottom);
}

internal sealed class BackgroundElement(string color) : Wrapper
{
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var brush = new XSolidBrush(Ctx.Color(color));
        c.Ops.Add(new(y, y + h, g => g.DrawRectangle(brush, x, y, w, h)));
        Inner.Draw(c, x, y, w, h);
    }
}

/// <summary>Lines on the box's edges; they take no room, as the layout is plain.</summary>
internal sealed class BorderElement(float left, float top, float right, float bottom) : Wrapper
{
    public string? Color { get; set; }

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        Inner.Draw(c, x, y, w, h);
        var color = Ctx.Color(Color);
        void Line(float width, float x1, float y1, float x2, float y2)
        {
            if (width <= 0) return;
            var pen = new XPen(color, width);
            c.Ops.Add(new(Math.Min(y1, y2), Math.Max(y1, y2), g => g.DrawLine(pen, x1, y1, x2, y2)));
        }
        Line(top, x, y, x + w, y);
        Line(bottom, x, y + h, x + w, y + h);
        Line(left, x, y, x, y + h);
        Line(right, x + w, y, x + w, y + h);
    }
}

/// <summary>Places its content at its own width: 0.5 centred, 1 to the right.</summary>
internal sealed class AlignElement(float share) : Wrapper
{
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        float iw = Inner.Width(c, w);
        Inner.Draw(c, x + (w - iw) * share, y, iw, h);
    }
}

internal sealed class ColumnElement : Element
{
    private readonly List<Container> _items = [];
    public float Spacing { get; set; }

    public Container Add()
    {
        var item = new Container();
        _items.Add(item);
        return item;
    }

    public override float Height(Ctx c, float w) =>
        _items.Sum(i => i.Height(c, w)) + Spacing * Math.Max(0, _items.Count - 1);

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        for (int i = 0; i < _items.Count; i++)
        {
            if (i > 0) c.Breaks.Add(y);
            float ih = _items[i].Height(c, w);
            _items[i].Draw(c, x, y, w, ih);
            y += ih + Spacing;
        }
    }
}

/// <summary>Columns or row items: constant widths and auto widths first, the rest shared by weight.</summary>
internal static class Widths
{
    public static float[] Share(IReadOnlyList<(bool Fixed, float Size)> parts, float w)
    {
        float rest = Math.Max(0, w - parts.Where(p => p.Fixed).Sum(p => p.Size));
        float weights = parts.Where(p => !p.Fixed).Sum(p => p.Size);
        return parts.Select(p => p.Fixed ? p.Size : weights > 0 ? rest * p.Size / weights : 0).ToArray();
    }
}

internal sealed class RowElement : Element
{
    public enum Kind { Relative, Constant, Auto }
    private readonly List<(Kind Kind, float Size, Container Item)> _items = [];

    public Container Add(Kind kind, float size)
    {
        var item = new Container();
        _items.Add((kind, size, item));
        return item;
    }

    private float[] Widths(Ctx c, float w) => Elements.Widths.Share(
        _items.Select(i => (i.Kind != Kind.Relative, i.Kind == Kind.Auto ? i.Item.Width(c, w) : i.Size)).ToList(), w);

    public override float Height(Ctx c, float w)
    {
        var ws = Widths(c, w);
        return _items.Select((i, k) => i.Item.Height(c, ws[k])).DefaultIfEmpty(0).Max();
    }

    public override float Width(Ctx c, float w) => Math.Min(w, Widths(c, w).Sum());

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var ws = Widths(c, w);
        for (int k = 0; k < _items.Count; k++)
        {
            _items[k].Item.Draw(c, x, y, ws[k], h);
            x += ws[k];
        }
    }
}

/// <summary>Cells fill the columns row by row; a row is as tall as its tallest cell.</summary>
internal sealed class TableElement : Element
{
    public List<(bool Fixed, float Size)> Columns { get; } = [];
    public List<Container> HeaderCells { get; } = [];
    public List<Container> Cells { get; } = [];

    public static Container Add(List<Container> cells)
    {
        var cell = new Container();
        cells.Add(cell);
        return cell;
    }

    private IEnumerable<Container[]> Rows() => HeaderCells.Chunk(Math.Max(1, Columns.Count))
        .Concat(Cells.Chunk(Math.Max(1, Columns.Count)));

    private static float RowHeight(Ctx c, Container[] row, float[] ws) =>
        row.Select((cell, k) => cell.Height(c, ws[k])).DefaultIfEmpty(0).Max();

    public override float Height(Ctx c, float w)
    {
        var ws = Widths.Share(Columns, w);
        return Rows().Sum(r => RowHeight(c, r, ws));
    }

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var ws = Widths.Share(Columns, w);
        bool first = true;
        foreach (var row in Rows())
        {
            // Above the first row lies only what holds the table, so no page ends there.
            if (!first) c.Breaks.Add(y);
            first = false;
            float rh = RowHeight(c, row, ws), cx = x;
            for (int k = 0; k < row.Length; k++)
            {
                row[k].Draw(c, cx, y, ws[k], rh);
                cx += ws[k];
            }
            y += rh;
        }
    }
}

/// <summary>Runs of text, wrapped at spaces; a word wider than the line is cut.</summary>
internal sealed partial class TextElement : Element
{
    private readonly List<(string Text, bool PageNumber, TextSpanDescriptor Span)> _spans = [];

    public TextSpanDescriptor Add(string text, bool pageNumber)
    {
        var span = new TextSpanDescriptor();
        _spans.Add((text, pageNumber, span));
        return span;
    }

    private sealed record Piece(string Text, XFont Font, XColor Color, float Width);

    [GeneratedRegex(@"\n|[^\S\n]+|\S+")]
    private static partial Regex Tokens();

    private List<List<Piece>> Lines(Ctx c, float w)
    {
        var lines = new List<List<Piece>> { new() };
        float used = 0;
        void Break()
        {
            // A space that ended a line is not drawn.
            if (lines[^1].Count > 0 && lines[^1][^1].Text.Trim().Length == 0) lines[^1].RemoveAt(lines[^1].Count - 1);
            lines.Add([]);
            used = 0;
        }
        foreach (var (text, pageNumber, span) in _spans)
        {
            var style = span.Style.Over(c.Style);
            var font = c.Font(style);
            var color = Ctx.Color(style.Color);
            foreach (Match m in Tokens().Matches(pageNumber ? c.PageNumber.ToString() : text))
            {
                if (m.Value == "\n") { Break(); continue; }
                string word = m.Value;
                bool space = word.Trim().Length == 0;
                if (space && lines[^1].Count == 0) continue;
                float pw = (float)c.Measure.MeasureString(word, font).Width;
                if (!space && used + pw > w && lines[^1].Count > 0) Break();
                while (!space && pw > w && word.Length > 1)
                {
                    int n = word.Length - 1;
                    while (n > 1 && c.Measure.MeasureString(word[..n], font).Width > w) n--;
                    lines[^1].Add(new(word[..n], font, color, (float)c.Measure.MeasureString(word[..n], font).Width));
                    Break();
                    word = word[n..];
                    pw = (float)c.Measure.MeasureString(word, font).Width;
                }
                lines[^1].Add(new(word, font, color, pw));
                used += pw;
            }
        }
        return lines;
    }

    private static float LineHeight(Ctx c, List<Piece> line) =>
        (float)(line.Count == 0 ? c.Font(c.Style).GetHeight() : line.Max(p => p.Font.GetHeight()));

    public override float Height(Ctx c, float w) => Lines(c, w).Sum(l => LineHeight(c, l));

    public override float Width(Ctx c, float w) =>
        Math.Min(w, Lines(c, float.MaxValue).Select(l => l.Sum(p => p.Width)).DefaultIfEmpty(0).Max());

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        foreach (var line in Lines(c, w))
        {
            float lh = LineHeight(c, line);
            float baseline = y + line.Select(p => (float)(p.Font.Metrics.Ascent * p.Font.Size / p.Font.Metrics.UnitsPerEm))
                .DefaultIfEmpty(0).Max();
            float px = x;
            foreach (var p in line)
            {
                var (text, font, brush, at) = (p.Text, p.Font, new XSolidBrush(p.Color), px);
                c.Ops.Add(new(y, y + lh, g => g.DrawString(text, font, brush, at, baseline, XStringFormats.BaseLineLeft)));
                px += p.Width;
            }
            c.Lines.Add((y, y + lh));
            y += lh;
        }
    }
}

/// <summary>Lays out a page's content once and cuts it into as many PDF pages as it needs.</summary>
internal static class Pages
{
    public static void Render(PdfDocument pdf, PageDescriptor page)
    {
        float pw = page.PageSize.Width, ph = page.PageSize.Height, m = page.MarginPoints, w = pw - 2 * m;
        var measure = XGraphics.CreateMeasureContext(new XSize(pw, ph), XGraphicsUnit.Point, XPageDirection.Downwards);
        var first = new Ctx(measure, page.Style, 1);
        float headerH = page.HeaderSlot.Height(first, w), footerH = page.FooterSlot.Height(first, w);
        float bodyH = Math.Max(1, ph - 2 * m - headerH - footerH);

        // The content is laid out once as page 1, so a CurrentPageNumber placed in it always
        // prints 1, whereas QuestPDF prints the page it falls on. Only the header and footer, laid
        // out again for each page, show the right number.
        var body = new Ctx(measure, page.Style, 1);
        float total = page.ContentSlot.Height(body, w);
        page.ContentSlot.Draw(body, 0, 0, w, total);

        var cuts = Cut(total, bodyH, body);
        for (int i = 0; i < cuts.Count; i++)
        {
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(pw);
            pdfPage.Height = XUnit.FromPoint(ph);
            using var g = XGraphics.FromPdfPage(pdfPage);
            Place(g, page.HeaderSlot, new Ctx(measure, page.Style, i + 1), m, m, w, headerH);

            var (from, to) = cuts[i];
            g.Save();
            // Half a point either side keeps the lines drawn on a page's first and last edge.
            g.IntersectClip(new XRect(0, m + headerH - 0.5, pw, to - from + 1));
            g.TranslateTransform(m, m + headerH - from);
            foreach (var op in body.Ops.Where(o => o.Top < to + 0.5f && o.Bottom > from - 0.5f)) op.Draw(g);
            g.Restore();

            Place(g, page.FooterSlot, new Ctx(measure, page.Style, i + 1), m, ph - m - footerH, w, footerH);
        }
    }

    private static void Place(XGraphics g, Container slot, Ctx c, float x, float y, float w, float h)
    {
        slot.Draw(c, x, y, w, h);
        foreach (var op in c.Ops) op.Draw(g);
    }

    /// <summary>
    /// Page ends: the lowest column or table break that fits and cuts no text line; else the top of
    /// the line that does not fit; else the page's full height.
    /// </summary>
    private static List<(float From, float To)> Cut(float total, float bodyH, Ctx c)
    {
        var pages = new List<(float, float)>();
        float from = 0;
        bool InLine(float y) => c.Lines.Any(l => l.Top < y - 0.01f && l.Bottom > y + 0.01f);
        while (total - from > bodyH + 0.01f)
        {
            float limit = from + bodyH;
            var fits = c.Breaks.Where(b => b > from + 1 && b <= limit && !InLine(b)).ToList();
            var crossing = c.Lines.Where(l => l.Top > from + 1 && l.Top < limit && l.Bottom > limit).Select(l => l.Top).ToList();
            float to = fits.Count > 0 ? fits.Max() : crossing.Count > 0 ? crossing.Min() : limit;
            pages.Add((from, to));
            from = to;
        }
        pages.Add((from, Math.Max(from, total)));
        return pages;
    }
}
