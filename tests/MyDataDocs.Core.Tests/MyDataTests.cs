/*
 * Drives MyDataClient, DocService and PdfDownloader against the server returned by
 * AadeDebtsTests.Stub(). Api() builds a client whose delay callback records each requested wait in
 * _waits and returns at once, so retry timing is asserted without any time passing. Flaky wraps
 * the server's handler to answer the first N requests with a fixed status, which is used to force
 * retries and throttling. Fetched DocRecords are checked for parsed fields, merge behaviour and
 * the PDF states the downloader leaves on them.
 */
using System.Net;
using MyDataDocs.Core;
using MyDataDocs.Stubs;

namespace MyDataDocs.Core.Tests;

/// <summary>Jobs 1-3 through MyDataClient, DocService and PdfDownloader against the stand-in.</summary>
public sealed class MyDataTests : IDisposable
{
    /// <summary>
    /// Holds the PDFs written by the download test and is removed in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mydata").FullName;
    private static readonly ClientInfo Alfa = new() { Name = "Άλφα", Afm = "094014201" };
    private static readonly DateTime From = new(2025, 3, 1), To = new(2025, 3, 31);
    /// <summary>
    /// This list is shared by every client made in one test, so waits add up across clients within
    /// that test.
    /// </summary>
    private readonly List<TimeSpan> _waits = [];

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Defaults are six attempts and a 500-page cap. The delay lambda replaces real waiting, and
    /// the endpoint is the server address plus "myDATA".
    /// </summary>
    private MyDataClient Api(StubServer stub, HttpClient? http = null, string key = "7f3c9a21b04e4d8c9e5aa1c2d3e4f501",
        int attempts = 6, int maxPages = 500, ILog? log = null) =>
        new(http ?? stub.CreateClient(), stub.Address + "myDATA", "alfa-mydata", key, log,
            (t, _) => { _waits.Add(t); return Task.CompletedTask; }) { MaxAttempts = attempts, MaxPages = maxPages };

    /// <summary>Answers the first calls with a status of its own, then lets them through.</summary>
    private sealed class Flaky(int times, HttpStatusCode status, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Interlocked keeps the count correct under concurrent sends. With times = 2, the first
        /// two calls decrement to 1 and 0 and get the fixed status. The third call reaches -1 and
        /// goes through.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Interlocked.Decrement(ref times) >= 0 ? Task.FromResult(new HttpResponseMessage(status)) : base.SendAsync(request, ct);
    }

    private sealed class Log : ILog
    {
        public List<string> Errors { get; } = [];
        public void Info(string message) { }
        public void Error(string message, Exception? ex = null) => Errors.Add(message);
    }

    /// <summary>
    /// Joins marks in list order, so a single string comparison also checks the ordering.
    /// </summary>
    private static string Marks(IEnumerable<DocRecord> docs) => string.Join(" ", docs.Select(d => d.Mark));

    [Fact]
    public async Task Fetch_for_a_month_reads_every_page_of_both_sides()
    {
        await using var stub = await AadeDebtsTests.Stub();
        var progress = new Recorder<string>();

        var r = await DocService.FetchAsync(Api(stub), Alfa, From, To, default, progress);

        Assert.Equal("400001 400002 400003 400006", Marks(r.Income));
        Assert.Equal("400010 400011 400005 400012", Marks(r.Expenses));
        // The third expense is self-billed: it is flagged SelfTransmitted yet still sits on the
        // expense side with its own counterpart.
        var selfBilled = r.Expenses[2];
        Assert.True(selfBilled.SelfTransmitted);
        Assert.Equal(("123456783", DocSide.Expense), (selfBilled.CounterpartAfm, selfBilled.Side));
        Assert.Equal(("800123456", "ΒΗΤΑ ΠΑΠΑΔΟΠΟΥΛΟΣ", 992m), (r.Expenses[0].CounterpartAfm, r.Expenses[0].CounterpartName, r.Expenses[0].Gross));
        Assert.Equal(("400090", true), (r.Income[2].CancelledByMark, r.Income[2].IsCancelled));
        Assert.Equal((520m, 100m, PdfState.Received), (r.Income[1].Gross, r.Income[1].Withheld, r.Income[1].PdfState));
        Assert.Contains("RequestTransmittedDocs: σελίδα 3 (1 παραστατικά)", progress.Items);
        Assert.Contains("RequestDocs: σελίδα 2 (1 παραστατικά)", progress.Items);
        // Three waits are recorded over the whole fetch even though no error was forced.
        Assert.Equal(3, _waits.Count);
    }

    [Fact]
    public async Task Side_fetches_merge_into_one_list()
    {
        await using var stub = await AadeDebtsTests.Stub();
        var api = Api(stub);

        // An income-only fetch leaves Expenses empty.
        var income = await DocService.FetchAsync(api, Alfa, From, To, sides: FetchSides.IncomeOnly);
        Assert.Empty(income.Expenses);
        var expenses = await DocService.FetchAsync(api, Alfa, From, To, sides: FetchSides.ExpensesOnly);
        // Merging with ExpensesOnly keeps income from the first result and expenses from the
        // second, giving the same lists as a full fetch.
        var merged = DocService.Merge(income, expenses, FetchSides.ExpensesOnly);

        Assert.Equal("400001 400002 400003 400006", Marks(merged.Income));
        Assert.Equal("400010 400011 400005 400012", Marks(merged.Expenses));
        var april = await DocService.FetchAsync(api, Alfa, From, new DateTime(2025, 4, 30), sides: FetchSides.IncomeOnly);
        // Because april covers a different range, Merge returns that fresh result itself rather
        // than combining the two.
        Assert.Same(april, DocService.Merge(merged, april, FetchSides.IncomeOnly));
    }

    [Fact]
    public async Task Paging_stops_at_the_page_cap_and_logs_it()
    {
        await using var stub = await AadeDebtsTests.Stub();
        var log = new Log();

        // With a cap of two pages, two pages of two invoices each come back, and exactly one error
        // is logged about the cap.
        var pages = await Api(stub, maxPages: 2, log: log).RequestAllAsync(MyDataClient.EndpointTransmitted, From, To);

        Assert.Equal(["400001 400002", "400003 400005"], pages.Select(p => string.Join(" ", p.Invoices.Select(i => i.Mark))));
        Assert.StartsWith("RequestTransmittedDocs: έφτασε το όριο 2 σελίδων", Assert.Single(log.Errors));
    }

    [Fact]
    public async Task Connection_check_passes_with_the_right_key_and_refuses_a_wrong_one()
    {
        await using var stub = await AadeDebtsTests.Stub();

        await Api(stub).TestConnectionAsync();
        // A wrong key fails with 401 and causes no wait at all, so the client does not retry it.
        var refused = await Assert.ThrowsAsync<MyDataAuthException>(() => Api(stub, key: "wrong").TestConnectionAsync());

        Assert.Equal(401, refused.StatusCode);
        Assert.Empty(_waits);
    }

    [Fact]
    public async Task Server_errors_are_retried_and_lasting_throttling_is_reported()
    {
        await using var stub = await AadeDebtsTests.Stub();
        // Builds an HttpClient that passes through Flaky before reaching the server's own handler.
        HttpClient Through(int times, HttpStatusCode status) => new(new Flaky(times, status, stub.CreateHandler()));

        await Api(stub, Through(2, HttpStatusCode.ServiceUnavailable)).TestConnectionAsync();
        // Two 503 answers cause waits of 2 s and then 5 s, and the third attempt succeeds.
        Assert.Equal([TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5)], _waits);

        var busy = await Assert.ThrowsAsync<MyDataRateLimitException>(() =>
            Api(stub, Through(9, HttpStatusCode.TooManyRequests), attempts: 3).TestConnectionAsync());
        // Nine throttled answers outlast three attempts, so the client throws with status 429. The
        // count of 4 is the two earlier waits plus two more between the three attempts.
        Assert.Equal((429, 4), (busy.StatusCode, _waits.Count));
    }

    [Fact]
    public async Task Pdfs_are_saved_kept_or_marked_with_why_not()
    {
        await using var stub = await AadeDebtsTests.Stub();
        var r = await DocService.FetchAsync(Api(stub), Alfa, From, To);
        // Each document's target file is named after its mark.
        var items = r.All.Select(d => (d, Path.Combine(_dir, d.Mark + ".pdf"))).ToList();
        // A file already at 400010's path must be kept as is and marked AlreadyExisted.
        File.WriteAllText(Path.Combine(_dir, "400010.pdf"), "%PDF-1.4 kept");
        var progress = new Recorder<PdfProgress>();

        // The downloader sets PdfState, PdfPath and PdfNote on the records themselves, which is
        // why the asserts read them from r.All.
        await new PdfDownloader(stub.CreateClient()).DownloadAllAsync(items, progress);

        var byMark = r.All.ToDictionary(d => d.Mark);
        Assert.Equal(PdfState.Downloaded, byMark["400001"].PdfState);
        Assert.Contains("MARK 400001", DebtsPdfTests.Text(byMark["400001"].PdfPath!));
        Assert.Equal((PdfState.NotPdf, "Όχι PDF: ο πάροχος έστειλε σελίδα HTML"), (byMark["400002"].PdfState, byMark["400002"].PdfNote));
        Assert.Equal(PdfState.NoUrl, byMark["400005"].PdfState);
        Assert.Equal((PdfState.AlreadyExisted, "%PDF-1.4 kept"), (byMark["400010"].PdfState, File.ReadAllText(byMark["400010"].PdfPath!)));
        Assert.Equal(items.Count, progress.Items.Count);
        // There is one progress report per item, and the Done count reaches the item count.
        Assert.Equal(items.Count, progress.Items.Max(p => p.Done));
    }
}
