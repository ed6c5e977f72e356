/*
 * Runs MonthlyReportRunner.RunClientAsync for one client over a month range against FakeBrowser, a
 * scripted IReportBrowser whose pages come from a year → month → has-file dictionary. The tests
 * check which months are downloaded, skipped, missing from the page or without a file, plus the
 * final status and the Greek summary. Files are written under a temporary root that is deleted on
 * Dispose. FakeBrowser records the reset and each year selection in Calls, so the order of those
 * steps can be asserted.
 */
using MyDataDocs.Core;

namespace MyDataDocs.Core.Tests;

public sealed class MonthlyReportRunnerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty report root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("monthly").FullName;
    /// <summary>
    /// The username and password match the only pair FakeBrowser.LoginAsync accepts.
    /// </summary>
    private static readonly ClientInfo Client = new() { Name = "Αλφα ΑΕ", TaxisUsername = "alfa", TaxisPassword = "pw" };

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// A test double of the caller's browser: a reports page with the given years, each with its
    /// months (value "yyyy:MM") and which of them have a file.
    /// </summary>
    private sealed class FakeBrowser(Dictionary<int, Dictionary<int, bool>> years) : IReportBrowser
    {
        /// <summary>
        /// These hold the current selection. GetMonthOptionsAsync and HasDigitalFileAsync read
        /// them, so a year and month must be selected before those calls. A year or month missing
        /// from the dictionary throws KeyNotFoundException.
        /// </summary>
        private int _year, _month;
        /// <summary>
        /// When false, login fails even with the right credentials.
        /// </summary>
        public bool LoginOk { get; init; } = true;
        /// <summary>
        /// Cancelled right after the first file is written, so a run sees cancellation after
        /// exactly one download.
        /// </summary>
        public CancellationTokenSource? CancelOnDownload { get; init; }
        public List<string> Calls { get; } = [];

        public Task ResetSessionAsync(CancellationToken ct) { Calls.Add("reset"); return Task.CompletedTask; }
        public Task<bool> LoginAsync(string username, string password, CancellationToken ct) =>
            Task.FromResult(LoginOk && (username, password) == ("alfa", "pw"));
        public Task OpenReportsAsync(CancellationToken ct) => Task.CompletedTask;
        public Task<PageState> EnsureOnReportsAsync(CancellationToken ct) => Task.FromResult(PageState.Reloaded);
        /// <summary>
        /// The option text is padded with spaces. int.Parse's default style allows leading and
        /// trailing white space, so SelectYearAsync still reads the year if Plain carries that
        /// text.
        /// </summary>
        public Task<IReadOnlyList<SelectOption>?> GetYearOptionsAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<SelectOption>?>(years.Keys.Select(y => new SelectOption($"x:{y}", $" {y} ")).ToList());
        public Task SelectYearAsync(SelectOption year, CancellationToken ct) { _year = int.Parse(year.Plain); Calls.Add($"year {_year}"); return Task.CompletedTask; }
        /// <summary>
        /// Month values follow "yyyy:MM", for example "2025:03", while the text is the bare month
        /// number that SelectMonthAsync parses.
        /// </summary>
        public Task<IReadOnlyList<SelectOption>?> GetMonthOptionsAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<SelectOption>?>(years[_year].Keys.Select(m => new SelectOption($"{_year}:{m:00}", $"{m}")).ToList());
        public Task SelectMonthAsync(SelectOption month, CancellationToken ct) { _month = int.Parse(month.Plain); return Task.CompletedTask; }
        public Task<bool> HasDigitalFileAsync(CancellationToken ct) => Task.FromResult(years[_year][_month]);
        public Task DownloadDigitalFileAsync(string path, CancellationToken ct)
        {
            // The content names the month, for example "%PDF 03/2025" for March 2025, so a test
            // can tell which month landed at which path.
            File.WriteAllText(path, $"%PDF {_month:00}/{_year}");
            CancelOnDownload?.Cancel();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Every run skips existing files and passes null in the slot before the token.
    /// </summary>
    private Task<ClientReportResult> Run(FakeBrowser browser, YearMonth from, YearMonth to, CancellationToken ct = default) =>
        MonthlyReportRunner.RunClientAsync(browser, Client, from, to, _root, skipExisting: true, null, ct);

    [Fact]
    public async Task Downloads_the_missing_months_to_the_report_paths()
    {
        // January is already on disk, so skipExisting must leave it alone.
        var existing = ReportPaths.PdfPath(_root, Client.Name, new YearMonth(2025, 1));
        Directory.CreateDirectory(Path.GetDirectoryName(existing)!);
        File.WriteAllText(existing, "old");
        var browser = new FakeBrowser(new() { [2025] = new() { [1] = true, [2] = true, [3] = true } });

        var res = await Run(browser, new YearMonth(2025, 1), new YearMonth(2025, 3));

        Assert.Equal(ReportClientStatus.Ok, res.Status);
        Assert.Equal([new YearMonth(2025, 2), new YearMonth(2025, 3)], res.Downloaded);
        Assert.Equal("%PDF 03/2025", File.ReadAllText(ReportPaths.PdfPath(_root, Client.Name, new YearMonth(2025, 3))));
        Assert.Equal("old", File.ReadAllText(existing));
        Assert.Equal("2 νέα · 1 υπήρχαν ήδη", res.Summary());
        // There is one reset, then three year selections for the three months of the range,
        // including the skipped January.
        Assert.Equal(["reset", "year 2025", "year 2025", "year 2025"], browser.Calls);
    }

    [Fact]
    public async Task Months_the_page_lacks_are_not_available_or_without_file()
    {
        // Only 2024 is offered: November has a file and December has none. No 2025 entry exists,
        // so the runner must not ask months for 2025.
        var browser = new FakeBrowser(new() { [2024] = new() { [11] = true, [12] = false } });

        // The range covers Oct 2024 to Jan 2025. October is absent from 2024's options and January
        // 2025's year is absent, so both are not available. December is without a file, and only
        // November downloads.
        var res = await Run(browser, new YearMonth(2024, 10), new YearMonth(2025, 1));

        Assert.Equal([new YearMonth(2024, 11)], res.Downloaded);
        Assert.Equal([new YearMonth(2024, 10), new YearMonth(2025, 1)], res.NotAvailable);
        Assert.Equal([new YearMonth(2024, 12)], res.NoFile);
        // The not-available months show as first–last, 10/2024–01/2025, even though November and
        // December lie between them and are not in that list.
        Assert.Equal("1 νέα · όχι ακόμη στην ΑΑΔΕ: 10/2024–01/2025 · χωρίς αρχείο: 12/2024", res.Summary());
    }

    [Fact]
    public async Task A_refused_login_and_a_cancelled_run_end_in_their_status()
    {
        var months = new Dictionary<int, Dictionary<int, bool>> { [2025] = new() { [1] = true, [2] = true } };
        // A refused login ends with LoginFailed and a summary holding only the login failure text.
        var refused = await Run(new FakeBrowser(months) { LoginOk = false }, new YearMonth(2025, 1), new YearMonth(2025, 2));
        Assert.Equal((ReportClientStatus.LoginFailed, "Αποτυχία σύνδεσης TAXISnet (λάθος κωδικοί;)"), (refused.Status, refused.Summary()));

        using var cts = new CancellationTokenSource();
        // The browser cancels the token during the first download. The run returns Cancelled with
        // that one month counted instead of throwing.
        var cancelled = await Run(new FakeBrowser(months) { CancelOnDownload = cts }, new YearMonth(2025, 1), new YearMonth(2025, 2), cts.Token);
        Assert.Equal((ReportClientStatus.Cancelled, "Ακυρώθηκε · 1 νέα"), (cancelled.Status, cancelled.Summary()));
    }
}
