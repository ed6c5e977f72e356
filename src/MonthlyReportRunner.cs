/*
 * Downloads one client's monthly report PDFs from the AADE reports page by driving a browser
 * supplied through IReportBrowser. RunClientAsync resets the session, logs in, opens the reports,
 * then splits the requested month range by year and passes each year's still-missing months to
 * DoYearAsync, which selects the year, then each month, and saves any digital file. Both methods
 * write into one shared ClientReportResult. Cancellation and unexpected failures are caught only
 * in RunClientAsync and become its status. The browser calls follow a fixed order: reset, login,
 * open, then for each year check the page, read and select the year, then read and select months.
 */
namespace MyDataDocs.Core;

/// <summary>
/// The browser that shows the AADE monthly reports page. The desktop program hands in its own
/// (a WebView); the library only drives it.
/// </summary>
public interface IReportBrowser
{
    /// <summary>Forgets the previous client's session (cookies, pages).</summary>
    Task ResetSessionAsync(CancellationToken ct);
    /// <summary>False when TAXISnet refused the credentials.</summary>
    Task<bool> LoginAsync(string username, string password, CancellationToken ct);
    Task OpenReportsAsync(CancellationToken ct);
    /// <summary>
    /// Ready lets work go on; Reloaded makes DoYearAsync select the year again; Failed makes it
    /// throw ReportBrowserException.
    /// </summary>
    Task<PageState> EnsureOnReportsAsync(CancellationToken ct);
    /// <summary>The year selector's options; null or empty when it could not be read.</summary>
    Task<IReadOnlyList<SelectOption>?> GetYearOptionsAsync(CancellationToken ct);
    Task SelectYearAsync(SelectOption year, CancellationToken ct);
    /// <summary>
    /// Null or empty makes DoYearAsync fall back to building each month option from the plain month
    /// number.
    /// </summary>
    Task<IReadOnlyList<SelectOption>?> GetMonthOptionsAsync(CancellationToken ct);
    Task SelectMonthAsync(SelectOption month, CancellationToken ct);
    /// <summary>Whether the selected month has a digital file to download.</summary>
    Task<bool> HasDigitalFileAsync(CancellationToken ct);
    /// <summary>Saves the selected month's file at path.</summary>
    Task DownloadDigitalFileAsync(string path, CancellationToken ct);
}

public static class MonthlyReportRunner
{
    /// <summary>
    /// Returns a result in every case: failed login, cancellation and exceptions are turned into
    /// Status and Message rather than thrown.
    /// </summary>
    public static async Task<ClientReportResult> RunClientAsync(
        IReportBrowser browser, ClientInfo client,
        YearMonth from, YearMonth to, string root, bool skipExisting,
        IProgress<string>? log, CancellationToken ct)
    {
        var res = new ClientReportResult { ClientName = client.Name };
        void Log(string m) => log?.Report($"[{client.Name}] {m}");
        try
        {
            await browser.ResetSessionAsync(ct);
            Log("Σύνδεση στο TAXISnet…");
            if (!await browser.LoginAsync(client.TaxisUsername, client.TaxisPassword, ct))
            {
                res.Status = ReportClientStatus.LoginFailed;
                Log("Αποτυχία σύνδεσης (λάθος κωδικοί TAXISnet;)");
                return res;
            }
            Log("Άνοιγμα Μηνιαίων Αναφορών…");
            await browser.OpenReportsAsync(ct);

            foreach (var g in YearMonth.Range(from, to).GroupBy(m => m.Year))
            {
                ct.ThrowIfCancellationRequested();
                var months = g.ToList();
                var todo = skipExisting ? months.Where(m => !File.Exists(ReportPaths.PdfPath(root, client.Name, m))).ToList() : months;
                res.Skipped.AddRange(months.Except(todo));
                // A year whose files all exist never touches the browser.
                if (todo.Count == 0) continue;
                await DoYearAsync(browser, client, g.Key, todo, root, res, Log, ct);
            }
            var tail = $"Τέλος: {res.Downloaded.Count} νέα αρχεία";
            if (res.NotAvailable.Count > 0) tail += ", όχι ακόμη στην ΑΑΔΕ: " + string.Join(", ", res.NotAvailable);
            Log(tail);
        }
        catch (OperationCanceledException)
        {
            res.Status = ReportClientStatus.Cancelled;
            Log("Ακυρώθηκε");
        }
        catch (Exception ex)
        {
            res.Status = ReportClientStatus.Failed;
            // Only ReportBrowserException text reaches Message; other exceptions get a generic
            // message, though their full text is still logged.
            res.Message = ex is ReportBrowserException ? ex.Message : "Γενικό σφάλμα";
            Log("Σφάλμα: " + ex.Message);
        }
        return res;
    }

    private static async Task DoYearAsync(
        IReportBrowser browser, ClientInfo client, int year, List<YearMonth> months, string root,
        ClientReportResult res, Action<string> log, CancellationToken ct)
    {
        if (await browser.EnsureOnReportsAsync(ct) == PageState.Failed)
            throw new ReportBrowserException("Δεν φόρτωσαν οι Μηνιαίες Αναφορές");

        var years = await browser.GetYearOptionsAsync(ct);
        // A year matches on its trimmed label or on the Plain part of its value, e.g. "2024".
        var yearOpt = years?.FirstOrDefault(o => o.Label.Trim() == year.ToString() || o.Plain == year.ToString());
        // A list that was read but lacks the year means not yet published; a list that could not
        // be read is recorded as an error instead.
        if (years is { Count: > 0 } && yearOpt is null)
        {
            // The year isn't listed yet. Not an error.
            res.NotAvailable.AddRange(months);
            return;
        }
        if (yearOpt is null)
        {
            res.Errors.Add($"{year}: δεν διαβάστηκε η λίστα ετών");
            log($"Δεν διαβάστηκε η λίστα ετών για {year}");
            return;
        }
        await browser.SelectYearAsync(yearOpt, ct);

        var monthOptions = await browser.GetMonthOptionsAsync(ct) ?? Array.Empty<SelectOption>();
        // Options are keyed by their numeric Plain value, e.g. "2026:01:002" gives key 2;
        // non-numeric values are dropped and duplicates keep the first.
        var byMonth = monthOptions.Where(o => int.TryParse(o.Plain, out _)).GroupBy(o => int.Parse(o.Plain)).ToDictionary(g => g.Key, g => g.First());

        foreach (var ym in months)
        {
            ct.ThrowIfCancellationRequested();
            // With no known option list, fall back to the plain month number.
            if (byMonth.Count > 0 && !byMonth.ContainsKey(ym.Month)) { res.NotAvailable.Add(ym); continue; }
            // With no option list, month 3 becomes an option with value and label "3".
            var opt = byMonth.GetValueOrDefault(ym.Month) ?? new SelectOption(ym.Month.ToString(), ym.Month.ToString());

            // A failure here is recorded for this month only and the loop moves on, including a
            // lost page from the check below; cancellation is rethrown so RunClientAsync reports
            // Cancelled.
            try
            {
                await browser.SelectMonthAsync(opt, ct);
                if (!await browser.HasDigitalFileAsync(ct))
                {
                    res.NoFile.Add(ym);
                    log($"Κανένα αρχείο για {ym}");
                    continue;
                }
                var path = ReportPaths.PdfPath(root, client.Name, ym);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                log($"Λήψη {ym}…");
                await browser.DownloadDigitalFileAsync(path, ct);
                // Counted before the page check, so a later page failure leaves the month in
                // Downloaded and also adds an Errors entry.
                res.Downloaded.Add(ym);
                // The page may reload after a download; if so, re-select the year before touching the months again.
                var state = await browser.EnsureOnReportsAsync(ct);
                if (state == PageState.Failed) throw new ReportBrowserException("Χάθηκε η σελίδα των αναφορών");
                if (state == PageState.Reloaded) await browser.SelectYearAsync(yearOpt, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                res.Errors.Add($"{ym}: {ex.Message}");
                log($"Σφάλμα στη λήψη {ym}: {ex.Message}");
            }
        }
    }
}
