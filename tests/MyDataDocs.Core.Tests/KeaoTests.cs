/*
 * Runs KeaoClient against the e-EFKA pages that StubServer serves, using AadeDebtsTests.Stub for
 * the data. The tests read every agency with its summaries, charges, credits, settlements and
 * current items, and find with KeaoResult.MarkNew the one charge added between two fetches. They
 * also check that a refused login or a missing AMKA throws KeaoException and that a charges table
 * spanning more than one page is read whole. Through Traffic, they check that a taxpayer with no
 * agencies still ends with a logout.
 */
using MyDataDocs.Core;
using MyDataDocs.Stubs;

namespace MyDataDocs.Core.Tests;

/// <summary>Job 8 through KeaoClient against the stand-in's e-EFKA.</summary>
public sealed class KeaoTests
{
    /// <summary>
    /// The username doubles as the client name, and AMKA and AME default to empty, so each test
    /// passes only the one its taxpayer needs.
    /// </summary>
    private static ClientInfo Client(string user, string password, string afm, string amka = "", string ame = "") =>
        new() { Name = user, Afm = afm, TaxisUsername = user, TaxisPassword = password, Amka = amka, Ame = ame };


    [Fact]
    public async Task Fetch_reads_every_agency_with_all_its_parts()
    {
        await using var stub = await AadeDebtsTests.Stub();
        var progress = new Recorder<(int Percent, string Text)>();

        // The AME has spaces on both sides, so the fetch works only if the client trims it.
        var r = await new KeaoClient(stub.CreateClient()).FetchAsync(Client("alfa01", "Alfa#2025", "094014201", ame: " 0412345 "), progress, default);

        Assert.Equal(["001", "002"], r.Agencies.Select(a => a.Amo));
        var a = r.Agencies[0];
        Assert.Equal(("30094014201", "ΚΕΑΟ Αθηνών", "C30094014201", "ΙΚΑ - 001"), (a.DebtorId, a.Office, a.CovidCode, a.Title));
        // The charges summary must equal the three charges added together, 1500 + 800 + 150 =
        // 2450, while the balance is 2000.
        Assert.Equal((2000m, 1500m + 800m + 150m), (a.Get("Υπόλοιπο:"), a.Get("Χρέωση:")));
        Assert.Equal(["4411202312", "4411202401", "4411202402"], a.Charges.Select(c => c.Document));
        // The second charge must have both ExtraFromCurrent and PdfBalance filled; 816 is also the
        // total of the single Current entry checked below.
        Assert.Equal((16m, 816m), (a.Charges[1].ExtraFromCurrent, a.Charges[1].PdfBalance));
        Assert.Equal(("ΕΙΣ-7781", 300m), (Assert.Single(a.Credits).Document, a.CreditsSummary["Συνολικό Ποσό:"]));
        Assert.Equal(["Ενεργή", "Έληξε"], a.Settlements.Select(s => s.Status));
        var third = a.Settlements[0].Installments[2];
        Assert.Equal((200m, 450m, 5m), (third.Paid, third.Balance, third.Surcharge));
        Assert.Single(Assert.Single(a.DueInstallments).Details);
        Assert.Equal(816m, Assert.Single(a.Current).Total);
        // Unregulated is expected to be 2016 + 310.5 = 2326.5, and Regulated 1100.
        Assert.Equal((2016m + 310.5m, 1100m), (r.Unregulated, r.Regulated));
        // Items holds entries from both agencies, two charges and one settlement from the first
        // and one charge from the second, each titled with a KEAO prefix.
        Assert.Equal(["ΚΕΑΟ ΙΚΑ — 4411202312", "ΚΕΑΟ ΙΚΑ — 4411202401", "ΚΕΑΟ ρύθμιση 24 δόσεων ΡΘ-2024-55 12/03/2024", "ΚΕΑΟ ΕΦΚΑ - ΟΑΕΕ — ΕΙΦ-2024-06"],
            r.Items.Select(i => i.Title));
        Assert.Equal((0, 100), (progress.Items[0].Percent, progress.Items[^1].Percent));

        // A charge added to the second agency between fetches is the only item MarkNew should
        // flag.
        stub.Data.ByAfm("094014201")!.Keao[1].Charges.Add(new Stubs.KeaoCharge { Branch = "ΟΑΕΕ", Date = "01/07/2024", Document = "ΕΙΦ-2024-07", Balance = 50 });
        // This taxpayer is looked up by AMKA instead of AME and gets one agency whose debtor id
        // contains the AFM.
        var insured = await new KeaoClient(stub.CreateClient()).FetchAsync(Client("vita02", "Vita#2025", "800123456", amka: "01018512345"), null, default);
        Assert.Equal("40800123456", Assert.Single(insured.Agencies).DebtorId);
        var again = await new KeaoClient(stub.CreateClient()).FetchAsync(Client("alfa01", "Alfa#2025", "094014201", ame: "0412345"), null, default);
        Assert.Equal(1, KeaoResult.MarkNew(again, r));
        Assert.Equal("ΚΕΑΟ ΕΦΚΑ - ΟΑΕΕ — ΕΙΦ-2024-07", again.Items.Single(i => i.IsNew).Title);
    }

    [Fact]
    public async Task A_wrong_password_or_a_missing_amka_stops_before_any_page()
    {
        await using var stub = await AadeDebtsTests.Stub();

        // A wrong password gives the fixed login message; with the right password but no AMKA or
        // AME, the fetch stops with its own message.
        var refused = await Assert.ThrowsAsync<KeaoException>(() =>
            new KeaoClient(stub.CreateClient()).FetchAsync(Client("vita02", "wrong", "800123456", amka: "01018512345"), null, default));
        Assert.Equal(Keao.MsgLogin, refused.Message);

        var noAmka = await Assert.ThrowsAsync<KeaoException>(() =>
            new KeaoClient(stub.CreateClient()).FetchAsync(Client("vita02", "Vita#2025", "800123456"), null, default));
        Assert.StartsWith("Δεν υπάρχεί αποθηκευμένος Α.Μ.Κ.Α.", noAmka.Message);
    }

    [Fact]
    public async Task A_charges_table_longer_than_a_page_is_read_whole()
    {
        await using var stub = await AadeDebtsTests.Stub();
        // Adding 44 charges to the one already in the data makes 45, more than one page of the
        // table, so the client must read every page.
        stub.Data.ByAfm("800123456")!.Keao[0].Charges.AddRange(Enumerable.Range(1, 44).Select(i =>
            new Stubs.KeaoCharge { Branch = "ΕΤΑΑ", Date = "01/01/2025", Document = $"ΕΤΑΑ-{i:000}", Balance = i }));

        var r = await new KeaoClient(stub.CreateClient()).FetchAsync(Client("vita02", "Vita#2025", "800123456", amka: "01018512345"), null, default);

        var charges = Assert.Single(r.Agencies).Charges;
        // A distinct count of 45 shows that no page was read twice, and the last document shows
        // that none was missed.
        Assert.Equal(45, charges.Select(c => c.Document).Distinct().Count());
        Assert.Equal("ΕΤΑΑ-044", charges[^1].Document);
    }

    [Fact]
    public async Task A_taxpayer_without_agencies_gets_an_empty_result_and_is_logged_out()
    {
        await using var stub = await AadeDebtsTests.Stub();
        // Traffic wraps the server's handler and records each request as method and URL, so the
        // last two requests can be checked.
        var traffic = new Traffic(stub.CreateHandler());

        var r = await new KeaoClient(new HttpClient(traffic)).FetchAsync(Client("gamma03", "Gamma#2025", "044321099", amka: "02029012345"), null, default);

        Assert.Empty(r.Agencies);
        Assert.Empty(r.Items);
        // Even with no agencies, the client posts to the logout page and then loads the index.
        Assert.Equal(["POST https://services.e-efka.gov.gr/keao/views/logout.xhtml", "GET " + Keao.Index], traffic.Requests[^2..]);
    }
}
