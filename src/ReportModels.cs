namespace MyDataDocs.Core;

public readonly record struct YearMonth(int Year, int Month) : IComparable<YearMonth>
{
    /// <summary>
    /// Months counted from year 0, zero-based. For example, 03/2024 gives 2024*12 + 3 - 1 = 24290,
    /// and FromIndex(24290) gives year 24290/12 = 2024 and month 24290%12 + 1 = 3.
    /// </summary>
    public int Index => Year * 12 + Month - 1;
    public static YearMonth FromIndex(int i) => new(i / 12, i % 12 + 1);
    public int CompareTo(YearMonth other) => Index.CompareTo(other.Index);
    public override string ToString() => $"{Month:00}/{Year}";
    public static bool TryParse(string text, out YearMonth ym)
    {
        ym = default;
        // The month comes first, then the year, so "03/2024", "3-2024" and "03.2024" all parse.
        // Null or blank text fails here because the split gives one part.
        var p = (text ?? "").Trim().Split('/', '-', '.');
        if (p.Length != 2 || !int.TryParse(p[0], out var mo) || !int.TryParse(p[1], out var y)) return false;
        // Years outside 2000–2100 are rejected even when they are well formed.
        if (mo < 1 || mo > 12 || y < 2000 || y > 2100) return false;
        ym = new YearMonth(y, mo);
        return true;
    }
    /// <summary>
    /// Both ends are included, so 11/2023..02/2024 gives 4 months. When from is after to, the
    /// result is empty.
    /// </summary>
    public static IReadOnlyList<YearMonth> Range(YearMonth from, YearMonth to)
        => from.Index > to.Index
            ? Array.Empty<YearMonth>()
            : Enumerable.Range(from.Index, to.Index - from.Index + 1).Select(FromIndex).ToList();
}

/// <summary>An &lt;option&gt; from a selector on the AADE reports page.</summary>
public sealed record SelectOption(string Value, string Label)
{
    /// <summary>Value without the "parent:" prefix used by the nested period selectors.
    /// Example raw value: "2026:01:002"  →  "002".</summary>
    public string Plain => Value.Contains(':') ? Value[(Value.LastIndexOf(':') + 1)..].Trim() : Value.Trim();
}

public sealed class ReportBrowserException : Exception
{
    public ReportBrowserException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Ok first: a run that sets no status has succeeded.</summary>
public enum ReportClientStatus { Ok, LoginFailed, Cancelled, Failed }

/// <summary>Where the browser stands after a download: still on the reports, reloaded, or lost.</summary>
public enum PageState { Ready, Reloaded, Failed }

public sealed class ClientReportResult
{
    public required string ClientName { get; init; }
    public ReportClientStatus Status { get; set; }
    public string? Message { get; set; }
    public List<YearMonth> Downloaded { get; } = new();
    public List<YearMonth> Skipped { get; } = new();
    public List<YearMonth> NotAvailable { get; } = new();
    public List<YearMonth> NoFile { get; } = new();
    public List<string> Errors { get; } = new();

    public string Summary()
    {
        var parts = new List<string>();
        // A failed login returns only this text and drops all counts.
        if (Status == ReportClientStatus.LoginFailed) return "Αποτυχία σύνδεσης TAXISnet (λάθος κωδικοί;)";
        if (Status == ReportClientStatus.Cancelled) parts.Add("Ακυρώθηκε");
        if (Status == ReportClientStatus.Failed) parts.Add(Message ?? "Σφάλμα");
        parts.Add($"{Downloaded.Count} νέα");
        if (Skipped.Count > 0) parts.Add($"{Skipped.Count} υπήρχαν ήδη");
        if (NotAvailable.Count > 0) parts.Add("όχι ακόμη στην ΑΑΔΕ: " + Label(NotAvailable));
        if (NoFile.Count > 0) parts.Add("χωρίς αρχείο: " + Label(NoFile));
        if (Errors.Count > 0) parts.Add(Errors.Count == 1 ? "1 σφάλμα" : $"{Errors.Count} σφάλματα");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Only the first and last entries are shown, so gaps in between do not appear.
    /// </summary>
    public static string Label(IReadOnlyList<YearMonth> months)
        => months.Count == 0 ? ""
            : months.Count == 1 ? months[0].ToString()
            : $"{months[0]}–{months[^1]}";
}

public static class ReportPaths
{
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Μηνιαίες Αναφορές ΑΑΔΕ");

    public static string ClientFolder(string root, string clientName)
        => Path.Combine(root, FileNaming.Sanitize(clientName, "Πελάτης"));

    /// <summary>
    /// The layout is root/Client/2024/03_2024.pdf. Skip checks and the zip step look up files by
    /// this same path.
    /// </summary>
    public static string PdfPath(string root, string clientName, YearMonth ym)
        => Path.Combine(ClientFolder(root, clientName), ym.Year.ToString(), $"{ym.Month:00}_{ym.Year}.pdf");
}

public static class FileNaming
{
    // What Windows refuses in a file or folder name.
    private static readonly char[] Invalid = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// A client's name as a Windows file or folder name: forbidden and control characters become
    /// '_', runs of spaces one space, and trailing dots or spaces go (Windows drops them). When no
    /// letter or digit is left, the fallback.
    /// </summary>
    public static string Sanitize(string? name, string fallback)
    {
        var chars = (name ?? "").Select(c => char.IsControl(c) || Invalid.Contains(c) ? '_' : c).ToArray();
        var s = string.Join(' ', new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.', ' ');
        return s.Any(char.IsLetterOrDigit) ? s : fallback;
    }
}
