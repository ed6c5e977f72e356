using System.Net.Http;
using System.Text;

namespace MyDataDocs.Core;

/// <summary>
/// Downloads the official PDF for every invoice.
///
/// Behaviour:
///  - an existing PDF file counts as success ("Υπήρχε ήδη")
///  - the body is always inspected for the PDF magic, never trusted on status code
///  - 429/5xx and transport errors are retried a few times, with Retry-After honoured (capped at a minute)
///  - an invoice with no URL is recorded as missing, never treated as a failure of the run
///  - downloads run in parallel, bounded by MaxParallel
/// </summary>
public sealed class PdfDownloader
{
    private readonly HttpClient _http;
    private readonly ILog _log;
    /// <summary>
    /// Injectable so tests can run retries without real waiting.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public int MaxParallel { get; init; } = 4;
    public int MaxAttempts { get; init; } = 3;
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public PdfDownloader(HttpClient http, ILog? log = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _http = http;
        _log = log ?? NullLog.Instance;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>A file is kept only if it really is a PDF. Anything smaller than the magic is rejected.</summary>
    public static bool LooksLikePdf(ReadOnlySpan<byte> data)
    {
        // Skip an optional UTF-8 BOM and leading whitespace before checking the magic.
        int i = 0;
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            i = 3;
        // Whitespace is skipped only up to index 64, so a magic that comes later is rejected.
        while (i < data.Length && i < 64 && (data[i] == 0x20 || data[i] == 0x0A || data[i] == 0x0D || data[i] == 0x09))
            i++;
        return data.Length - i >= 4
            && data[i] == 0x25 && data[i + 1] == 0x50 && data[i + 2] == 0x44 && data[i + 3] == 0x46; // %PDF
    }

    public static bool FileIsPdf(string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;
            using var fs = File.OpenRead(path);
            var head = new byte[128];
            // A single Read may return fewer than 128 bytes, and only those are checked. An empty
            // file is not a PDF.
            int read = fs.Read(head, 0, head.Length);
            return LooksLikePdf(head.AsSpan(0, read));
        }
        catch
        {
            // Any I/O error, such as a locked file, counts as not a PDF, so the download is tried
            // again.
            return false;
        }
    }

    /// <summary>
    /// Tries the link with "/pdf" appended first (unless it has a query or already ends so), then the link as given.
    /// Exposed so it can be tested without a network.
    /// </summary>
    public static IEnumerable<string> CandidateUrls(string url)
    {
        string u = url.Trim();
        // For example, ".../x/" gives ".../x/pdf" and then ".../x/". A link with a query is tried
        // only as given.
        if (!u.Contains('?') && !u.EndsWith("/pdf", StringComparison.OrdinalIgnoreCase))
            yield return u.TrimEnd('/') + "/pdf";
        yield return u;
    }

    public async Task DownloadAllAsync(IReadOnlyList<(DocRecord Doc, string Path)> items,
        IProgress<PdfProgress>? progress = null, CancellationToken ct = default)
    {
        int done = 0;
        // A MaxParallel of zero or less still allows one download.
        using var gate = new SemaphoreSlim(Math.Max(1, MaxParallel));
        var tasks = items.Select(async item =>
        {
            // If cancelled while waiting, this throws before the try. That item is neither
            // released nor reported.
            await gate.WaitAsync(ct);
            try
            {
                await DownloadOneAsync(item.Doc, item.Path, ct);
            }
            finally
            {
                gate.Release();
                // Reported in finally, so a failed item still counts toward Done. Done follows
                // completion order, not list order.
                progress?.Report(new PdfProgress(Interlocked.Increment(ref done), items.Count, item.Doc));
            }
        });
        // Waits for every item. An exception from one item, such as a write error, surfaces here
        // after the rest have finished.
        await Task.WhenAll(tasks);
    }

    public async Task DownloadOneAsync(DocRecord doc, string path, CancellationToken ct = default)
    {
        if (!doc.HasPdfUrl)
        {
            doc.PdfState = PdfState.NoUrl;
            doc.PdfNote = "Δεν εκδόθηκε μέσω παρόχου";
            return; // deliberately not an error: a run with missing PDFs still succeeds
        }

        // A valid PDF already on disk skips the network entirely.
        if (FileIsPdf(path))
        {
            doc.PdfState = PdfState.AlreadyExisted;
            doc.PdfPath = path;
            doc.PdfNote = "Υπήρχε ήδη";
            return;
        }

        string? failure = null;
        bool gotNonPdf = false;

        // The first candidate that yields a PDF wins. Otherwise the note describes the last
        // candidate tried.
        foreach (string candidate in CandidateUrls(doc.DownloadUrl))
        {
            (byte[]? bytes, string? why) = await GetAsync(candidate, ct);
            if (bytes is null)
            {
                failure = why;
                continue;
            }
            if (LooksLikePdf(bytes))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Write to a temp file then move, so a crash mid-write never leaves a half-PDF that
                // the next run would mistake for a good one.
                string tmp = path + ".part";
                await File.WriteAllBytesAsync(tmp, bytes, ct);
                // Overwrite replaces any non-PDF file left at the path.
                File.Move(tmp, path, overwrite: true);
                doc.PdfState = PdfState.Downloaded;
                doc.PdfPath = path;
                doc.PdfNote = null;
                return;
            }
            gotNonPdf = true;
            failure = DescribeNonPdf(bytes);
        }

        // NotPdf if any candidate returned a non-PDF body, even if a later one failed to connect.
        doc.PdfState = gotNonPdf ? PdfState.NotPdf : PdfState.Failed;
        doc.PdfNote = failure ?? "Αποτυχία λήψης";
        _log.Info($"PDF ΜΑΡΚ {doc.Mark}: {doc.PdfNote}");
    }

    /// <summary>One URL, with retries on throttling / transient transport errors.</summary>
    private async Task<(byte[]? Bytes, string? Failure)> GetAsync(string url, CancellationToken ct)
    {
        string? lastFailure = null;
        for (int attempt = 0; attempt < MaxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(RequestTimeout);

                using HttpResponseMessage resp = await _http.GetAsync(url, timeout.Token);
                int status = (int)resp.StatusCode;

                // 429 and every 5xx wait and retry. Any other 4xx returns at once with no retry.
                if (status == 429 || status == 503 || status >= 500)
                {
                    lastFailure = $"Ο πάροχος απάντησε HTTP {status}";
                    // Only a delta Retry-After is honoured. The date form falls back to 2s, 4s, 6s
                    // by attempt.
                    TimeSpan wait = resp.Headers.RetryAfter?.Delta is { } ra
                        ? ra
                        : TimeSpan.FromSeconds(2 * (attempt + 1));
                    if (wait > TimeSpan.FromMinutes(1))
                        wait = TimeSpan.FromMinutes(1);
                    await _delay(wait, ct);
                    continue;
                }
                // Redirects are not handled here, so any 3xx body goes on to the PDF check.
                if (status >= 400)
                    return (null, $"Ο πάροχος απάντησε HTTP {status}");

                byte[] body = await resp.Content.ReadAsByteArrayAsync(timeout.Token);
                return (body, null);
            }
            catch (HttpRequestException)
            {
                lastFailure = "Σφάλμα σύνδεσης με τον πάροχο";
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                lastFailure = "Ο πάροχος δεν απάντησε (λήξη χρόνου)";
            }

            // Reached only after a transport error or timeout. The 5xx path has already waited and
            // continued.
            await _delay(TimeSpan.FromSeconds(2 * (attempt + 1)), ct);
        }
        return (null, lastFailure);
    }

    /// <summary>Says what a non-PDF body actually was, so "Όχι PDF" is not a dead end.</summary>
    private static string DescribeNonPdf(byte[] bytes)
    {
        // Only the first 512 bytes are decoded, which is enough for the prefix checks.
        string head = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 512)).TrimStart().ToLowerInvariant();
        if (head.StartsWith("<!doctype html") || head.Contains("<html"))
            return "Όχι PDF: ο πάροχος έστειλε σελίδα HTML";
        if (head.StartsWith("<"))
            return "Όχι PDF: ο πάροχος έστειλε XML";
        return bytes.Length == 0 ? "Όχι PDF: κενή απάντηση" : "Όχι PDF: άγνωστη μορφή";
    }
}
