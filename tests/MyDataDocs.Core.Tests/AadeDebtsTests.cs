/*
 * Exercises the AADE debts fetch end to end. Each test starts a StubServer loaded from data.json
 * next to the test binaries, builds an AadeDebtsClient on that server's HttpClient and checks the
 * DebtsResult it returns. The tests cover totals, payment codes and instalments from both debt
 * pages, and the marking of a debt added between two fetches. They also cover refusal on a wrong
 * password or another taxpayer's credentials, and that ParseSaved on the raw page HTML gives the
 * same debts as a live fetch. Every server is disposed through await using.
 */
using MyDataDocs.Core;
using MyDataDocs.Stubs;

namespace MyDataDocs.Core.Tests;

/// <summary>Job 7 through AadeDebtsClient, as the caller creates it, against the stand-in.</summary>
public sealed class AadeDebtsTests
{
    /// <summary>
    /// KeaoTests uses this too, so both suites read the same data file; each call starts a fresh
    /// server, so data a test adds stays within that test.
    /// </summary>
    internal static Task<StubServer> Stub() =>
        StubServer.StartAsync(StubData.Load(Path.Combine(AppContext.BaseDirectory, "data.json")));

    /// <summary>
    /// The username has spaces on both sides, so a passing login shows the client trims it before
    /// signing in; only the password varies between tests.
    /// </summary>
    private static ClientInfo Alfa(string password = "Alfa#2025") =>
        new() { Name = "Άλφα", Afm = "094014201", TaxisUsername = " alfa01 ", TaxisPassword = password };

    [Fact]
    public async Task Fetch_reads_both_pages_with_codes_and_marks_a_new_debt()
    {
        await using var stub = await Stub();
        var progress = new Recorder<(int pct, string msg)>();

        var first = await new AadeDebtsClient(stub.CreateClient()).FetchAsync(Alfa(), progress, default);

        Assert.Equal("094014201", first.Afm);
        // The grand total 3452.10 is the unregulated 1592.10 plus the regulated 1860; the 3720
        // under reg_total_regulated is read separately and is not part of it.
        Assert.Equal((1592.10m, 3720m, 1860m), (first.Get("unreg_total"), first.Get("reg_total_regulated"), first.Get("reg_total")));
        Assert.Equal(3452.10m, first.GrandTotal);
        var vat = first.Unregulated[0];
        Assert.Equal(("ΦΠΑ Δ' τριμήνου 2024", 1242.10m, "25/01/2025", "RF77094014201000101"), (vat.Title, vat.Amount, vat.Due, vat.PaymentCode));
        Assert.Equal("60,00 €", vat.Discount!["Ποσό έκπτωσης"]);
        Assert.Null(first.Unregulated[1].Discount);
        var plan = Assert.Single(first.Regulated);
        Assert.Equal(("RF33094014201000201", 1860m, "31/03/2099", 4), (plan.PaymentCode, plan.Amount, plan.Due, plan.Installments.Count));
        Assert.Equal("Ρυθμιζόμενες Προσαυξήσεις, Τόκοι, Τέλη", plan.Columns.Keys.ElementAt(3));
        Assert.Empty(first.Warnings);

        // Adding one debt to the server's data between the fetches makes the second result differ
        // by exactly that item, which MarkNew must find by comparing against the first result.
        stub.Data.ByAfm("094014201")!.Debts.Add(new Debt { Id = "U-103", Title = "Τέλη κυκλοφορίας", Due = "31/12/2099", Amount = 90, PaymentCode = "RF99" });
        var second = await new AadeDebtsClient(stub.CreateClient()).FetchAsync(Alfa(), null, default);
        Assert.Equal(1, AadeDebts.MarkNew(second, first));
        Assert.Equal(["RF99"], second.All.Where(d => d.IsNew).Select(d => d.PaymentCode));
        // The second fetch passed null for progress, so all four recorded steps come from the
        // first fetch.
        Assert.Equal([0, 25, 60, 100], progress.Items.Select(p => p.pct));
    }

    [Fact]
    public async Task Wrong_password_and_another_taxpayers_credentials_stop_the_fetch()
    {
        await using var stub = await Stub();

        var refused = await Assert.ThrowsAsync<DebtsException>(() =>
            new AadeDebtsClient(stub.CreateClient()).FetchAsync(Alfa("wrong"), null, default));
        Assert.Equal(AadeDebts.MsgLogin, refused.Message);

        var other = Alfa();
        other.TaxisUsername = "vita02";
        other.TaxisPassword = "Vita#2025";
        var mismatch = await Assert.ThrowsAsync<DebtsException>(() =>
            new AadeDebtsClient(stub.CreateClient()).FetchAsync(other, null, default));
        // These credentials sign in as a taxpayer whose page shows 800123456, so the client
        // compares the page's AFM with the client's AFM and throws; the message gives the expected
        // value first, then the one found.
        Assert.StartsWith("Ο Α.Φ.Μ. στα στοιχεία του υπόχρεου είναι διαφορετικός από αυτόν της σελίδας (περίμενα 094014201, βρήκα 800123456)", mismatch.Message);
    }

    /// <summary>A browser's view of the debts pages: signed in, acting for oneself.</summary>
    private sealed class PageReader(HttpClient http) : TaxisnetSession(http)
    {
        /// <summary>
        /// Sets the actor-role cookie for www1.aade.gr before every request so the page is served
        /// for the signed-in taxpayer, then follows redirects through SendFollowAsync and returns
        /// only the body.
        /// </summary>
        public async Task<string> GetAsync(string url)
        {
            _jar.Set("www1.aade.gr", "gr.taxisnet.infrastructure.common.web.ActorRoleCookieResolver.ACTOR_ROLE", "SELF_SERVICE");
            return (await SendFollowAsync(new HttpRequestMessage(HttpMethod.Get, url), default)).Body;
        }
    }

    [Fact]
    public async Task Saved_pages_parse_to_the_fetched_debts()
    {
        await using var stub = await Stub();
        var reader = new PageReader(stub.CreateClient());
        // LoginAsync must succeed first; the session's cookie jar then carries the sign-in into
        // both page requests below.
        Assert.True(await reader.LoginAsync("alfa01", "Alfa#2025", default));

        var saved = AadeDebts.ParseSaved(await reader.GetAsync(AadeDebts.UrlUnregulated), await reader.GetAsync(AadeDebts.UrlRegulated), "094014201");
        var fetched = await new AadeDebtsClient(stub.CreateClient()).FetchAsync(Alfa(), null, default);

        // Source marks the result as parsed from a saved page, while its grand total must equal
        // the live fetch's.
        Assert.Equal(("αποθηκευμένη σελίδα", fetched.GrandTotal), (saved.Source, saved.GrandTotal));
        // The comparison is per debt and in order, so parsing saved pages must keep the same order
        // as the fetch.
        Assert.Equal(fetched.All.Select(d => (d.Title, d.Amount, d.Due, d.Installments.Count)),
            saved.All.Select(d => (d.Title, d.Amount, d.Due, d.Installments.Count)));
    }
}
