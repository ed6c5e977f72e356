/*
 * Exercises AadeRequestsClient and AadeApiReportRunner with AadeMonthlyReportApi against the
 * server from AadeDebtsTests.Stub(). The requests tests log in, check the user's AFM and list
 * requests in that order, then merge the list with stored requests to count additions, status
 * changes and new answers. The monthly tests download a range of month PDFs under a temporary root
 * and check the summary, the skipping of existing files, the request traffic and the result of a
 * wrong password.
 */
using MyDataDocs.Core;
using MyDataDocs.Stubs;

namespace MyDataDocs.Core.Tests;

/// <summary>Jobs 11 and 12 through AadeRequestsClient and AadeApiReportRunner against the stand-in.</summary>
public sealed class RequestsAndMonthlyTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("reports").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The default password is the one the server accepts for alfa01, and any other value makes
    /// login fail.
    /// </summary>
    private static ClientInfo Alfa(string password = "Alfa#2025") =>
        new() { Name = "Άλφα", Afm = "094014201", TaxisUsername = "alfa01", TaxisPassword = password };

    [Fact]
    public async Task Requests_are_listed_and_merged_with_the_stored_ones()
    {
        await using var stub = await AadeDebtsTests.Stub();
        var client = new AadeRequestsClient(stub.CreateClient());

        Assert.True(await client.LoginAsync("alfa01", "Alfa#2025", default));
        // The AFM is passed with surrounding spaces and comes back trimmed, matching the logged-in
        // user.
        Assert.Equal("094014201", await client.GetUserAsync(" 094014201 ", default));
        var fresh = await client.ListAsync(default);

        // Requests come back newest first, so fresh[2] is the answered 2025/0451.
        Assert.Equal(["2025/0802", "2025/0788", "2025/0451"], fresh.Select(r => r.CaseNumber));
        var answered = fresh[2];
        Assert.Equal(("Βεβαίωση οφειλής", "ΑΑΔΕ / ΔΟΥ Α' Αθηνών", "Η βεβαίωση επισυνάπτεται.", "094014201 ΑΛΦΑ ΛΟΓΙΣΤΙΚΗ ΑΕ", true),
            (answered.Subject, answered.Category, answered.AnswerText, answered.Taxee, answered.IsAnswered));

        var now = new DateTime(2025, 3, 5);
        var stored = new List<AadeRequest>
        {
            new() { CaseNumber = "2025/0788", Status = "Υποβληθέν", FirstSeen = now.AddDays(-3) },
            new() { CaseNumber = "2025/0451", Status = "Σε επεξεργασία" },
            new() { CaseNumber = "2024/0001", Status = "Απαντημένο" },
        };
        // The result has one addition (0802), two changes (0788 and 0451 differ from their stored
        // status) and one new answer (0451). The list has four entries because the stored-only
        // 2024/0001 is kept.
        var (all, added, changed, newlyAnswered) = AadeRequestsClient.Merge(stored, fresh, now);

        Assert.Equal((1, 2, 1, 4), (added, changed, newlyAnswered, all.Count));
        // A new request is flagged "new" and first seen at the merge time.
        Assert.Equal(("new", now), (all.Single(r => r.CaseNumber == "2025/0802").Flag, all.Single(r => r.CaseNumber == "2025/0802").FirstSeen));
        var moved = all.Single(r => r.CaseNumber == "2025/0788");
        // A changed request keeps its stored FirstSeen and records its old status in PrevStatus.
        Assert.Equal(("changed", "Υποβληθέν", now.AddDays(-3)), (moved.Flag, moved.PrevStatus, moved.FirstSeen));
    }

    [Fact]
    public async Task Requests_longer_than_a_page_are_read_whole()
    {
        await using var stub = await AadeDebtsTests.Stub();
        // Adds 120 requests to this AFM's data, bringing the total to 123. Each Updated time uses
        // minute i/60 and second i%60, so i = 75 gives 00:01:15.
        stub.Data.ByAfm("094014201")!.Requests.AddRange(Enumerable.Range(1, 120).Select(i => new Stubs.AadeRequest
        {
            MessageId = $"G-{i}", CaseNumber = $"2024/{i:0000}", Updated = $"2024-01-01 00:{i / 60:00}:{i % 60:00}", Status = "Υποβληθέν",
        }));
        var client = new AadeRequestsClient(stub.CreateClient());
        await client.LoginAsync("alfa01", "Alfa#2025", default);
        // A null AFM skips the comparison against the client.
        await client.GetUserAsync(null, default);

        var list = await client.ListAsync(default);

        Assert.Equal(123, list.Select(r => r.MessageId).Distinct().Count());
        // The newest comes first and 2024/0001, with the earliest Updated at 00:00:01, comes last.
        Assert.Equal(("2025/0802", "2024/0001"), (list[0].CaseNumber, list[^1].CaseNumber));
    }

    [Fact]
    public async Task Another_taxpayers_credentials_are_refused_for_this_client()
    {
        await using var stub = await AadeDebtsTests.Stub();
        var client = new AadeRequestsClient(stub.CreateClient());
        await client.LoginAsync("vita02", "Vita#2025", default);

        var e = await Assert.ThrowsAsync<WrongAfmException>(() => client.GetUserAsync("094014201", default));

        Assert.Equal("Οι κωδικοί TAXISnet ανήκουν σε άλλο ΑΦΜ (800123456), όχι στον πελάτη (094014201)", e.Message);
        // Even after the refusal, Vat holds the AFM the credentials belong to.
        Assert.Equal("800123456", client.Vat);
    }

    [Fact]
    public async Task Monthly_reports_of_a_range_are_downloaded_through_the_api()
    {
        await using var stub = await AadeDebtsTests.Stub();
        var existing = ReportPaths.PdfPath(_root, "Άλφα", new YearMonth(2025, 2));
        Directory.CreateDirectory(Path.GetDirectoryName(existing)!);
        File.WriteAllText(existing, "old");
        var log = new Recorder<string>();

        // The range covers seven months, Dec 2024 to Jun 2025, and February already exists on
        // disk.
        var res = await AadeApiReportRunner.RunClientAsync(new AadeMonthlyReportApi(stub.CreateClient()), Alfa(),
            new YearMonth(2024, 12), new YearMonth(2025, 6), _root, skipExisting: true, log, default);

        Assert.Equal(ReportClientStatus.Ok, res.Status);
        // 4 downloaded plus 1 existing leaves 2 of the 7 months not available. They are shown
        // first–last as 12/2024–06/2025.
        Assert.Equal("4 νέα · 1 υπήρχαν ήδη · όχι ακόμη στην ΑΑΔΕ: 12/2024–06/2025", res.Summary());
        Assert.Contains("Period 03/2025", DebtsPdfTests.Text(ReportPaths.PdfPath(_root, "Άλφα", new YearMonth(2025, 3))));
        Assert.Equal("old", File.ReadAllText(existing));
        // Each downloaded month adds a line of the form "[client] Λήψη MM/yyyy ✓" to the log.
        Assert.Contains("[Άλφα] Λήψη 05/2025 ✓", log.Items);
    }

    [Fact]
    public async Task Existing_months_need_no_request_and_a_wrong_password_stops_the_run()
    {
        await using var stub = await AadeDebtsTests.Stub();
        foreach (var m in new[] { 1, 2 })
        {
            var path = ReportPaths.PdfPath(_root, "Άλφα", new YearMonth(2025, m));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "old");
        }
        // Traffic records every request so the test can prove none were sent.
        var traffic = new Traffic(stub.CreateHandler());
        var api = new AadeMonthlyReportApi(new HttpClient(traffic));

        var skipped = await AadeApiReportRunner.RunClientAsync(api, Alfa(), new YearMonth(2025, 1), new YearMonth(2025, 2), _root, true, null, default);
        // With both months already on disk, no request goes out, not even a login.
        Assert.Equal(("0 νέα · 2 υπήρχαν ήδη", 0), (skipped.Summary(), traffic.Requests.Count));

        // March is missing locally, yet the wrong password ends the run with LoginFailed before
        // anything is downloaded.
        var refused = await AadeApiReportRunner.RunClientAsync(new AadeMonthlyReportApi(stub.CreateClient()), Alfa("wrong"),
            new YearMonth(2025, 1), new YearMonth(2025, 3), _root, true, null, default);
        Assert.Equal((ReportClientStatus.LoginFailed, "Αποτυχία σύνδεσης TAXISnet (λάθος κωδικοί;)"), (refused.Status, refused.Summary()));
        Assert.Empty(refused.Downloaded);
    }
}
