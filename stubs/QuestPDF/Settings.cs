// Stand-in for the QuestPDF package, which no registry here serves. It holds only the members that
// MyDataDocs.Core's DebtsPdf calls and hands the drawing on to PDFsharp in a plain layout: items top
// to bottom, a row's items and a table row's cells side by side, text wrapped, page breaks, and a
// header and footer on every page. It is not a renderer.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType? License { get; set; }
    public static bool ThrowOnMissingTextGlyphs { get; set; } = true;
    /// <summary>False: a family that was never registered is drawn in the first registered one.</summary>
    public static bool ThrowOnMissingFontFamilies { get; set; } = true;
}
