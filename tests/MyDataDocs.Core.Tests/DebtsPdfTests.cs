/*
 * Checks the PDFs that DebtsPdf writes by reading them back as text with the pdftotext command,
 * which must be on the path. Debts and Keao build fixed AADE and KEAO results that EmailTests and
 * MailerTests reuse. The tests save these into a temporary folder and look for titles, totals,
 * payment codes, instalment dates and page numbers in the text. A last test checks that file and
 * folder names drop characters Windows refuses.
 */
using System.Diagnostics;
using MyDataDocs.Core;

namespace MyDataDocs.Core.Tests;

public sealed class DebtsPdfTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pdf").FullName;
    private static readonly ClientInfo Client = new() { Name = "Αλφα ΑΕ", Afm = "094014201" };

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The PDF's text as pdftotext reads it, pages split by form feeds.</summary>
    internal static string Text(string pdf)
    {
        // -layout keeps the cells of a table row on one line, so patterns such as a label followed
        // by its numbers can match; "-" sends the text to standard output.
        var p = Process.Start(new ProcessStartInfo("pdftotext", ["-layout", pdf, "-"]) { RedirectStandardOutput = true })!;
        // Reading all output before WaitForExit keeps the child process from blocking on a full
        // output pipe.
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }

    /// <summary>
    /// The keys are the instalment table's column headers, so the PDF shows the values under those
    /// names.
    /// </summary>
    private static Dictionary<string, string> Inst(string no, string due, string amount, string balance) =>
        new() { ["Α/Α"] = no, ["Ημ/νία λήξης"] = due, ["Ποσό Δόσης"] = amount, ["Υπόλοιπο"] = balance };

    /// <summary>
    /// A new object is built on each call, so a test that marks an item new does not change another
    /// test's data. Its unregulated 1234.5 plus regulated 600 gives the 1.834,50 € that the first
    /// test looks for.
    /// </summary>
    internal static DebtsResult Debts() => new()
    {
        Afm = "094014201",
        Summary = { ["unreg_total"] = 1234.5m, ["reg_total"] = 600m, ["unreg_overdue"] = 1000m },
        Unregulated =
        {
            new DebtItem
            {
                Title = "ΦΠΑ 2024", PaymentCode = "RF1111", Columns = { ["Περιγραφή"] = "ΦΠΑ 2024", ["Υπόλοιπο"] = "1.234,50" },
                Discount = new() { ["Ποσό έκπτωσης"] = "12,00" },
            },
        },
        Regulated =
        {
            new DebtItem
            {
                Title = "Ρύθμιση 24 δόσεων", PaymentCode = "RF2222", Regulated = true,
                Columns = { ["Περιγραφή"] = "Ρύθμιση 24 δόσεων", ["Συνολικό Υπόλοιπο"] = "600,00" },
                Installments = { Inst("1", "31/01/2025", "300,00", "0,00"), Inst("2", "28/02/2025", "300,00", "300,00") },
            },
        },
    };

    [Fact]
    public void Save_writes_the_debts_the_totals_and_the_codes()
    {
        var path = Path.Combine(_dir, DebtsPdf.FileName(Client, Debts()));
        DebtsPdf.Save(Debts(), Client, path);

        var text = Text(path);
        Assert.Contains("ΟΦΕΙΛΕΣ ΠΡΟΣ ΤΟ ΔΗΜΟΣΙΟ - Αλφα ΑΕ - 094014201", text);
        Assert.Contains("1.834,50 €", text);
        Assert.Contains("Τ.Ο.: RF1111", text);
        Assert.Contains("Τ.Ο.: RF2222", text);
        Assert.Contains("28/02/2025", text);
        // The instalment totals row sums the amounts, 300 + 300 = 600, and the balances, 0 + 300 =
        // 300.
        Assert.Matches(@"ΣΥΝΟΛΑ\s+600,00\s+300,00", text);
        Assert.Contains("Σελ. 1", text);
    }

    [Fact]
    public void Save_without_debts_says_so()
    {
        var path = Path.Combine(_dir, "none.pdf");
        // An empty DebtsResult has no items, so the PDF carries only the no-debts heading.
        DebtsPdf.Save(new DebtsResult(), Client, path);
        Assert.Contains("ΔΕΝ ΥΠΑΡΧΟΥΝ ΑΠΟΘΗΚΕΥΜΕΝΕΣ ΟΦΕΙΛΕΣ ΠΡΟΣ ΤΟ ΔΗΜΟΣΙΟ", Text(path));
    }

    internal static KeaoResult Keao()
    {
        // One agency with one charge, one credit and one settlement whose second instalment is
        // unpaid and due in 2099; the PDF is expected to show that instalment as pending.
        var agency = new KeaoAgency
        {
            Amo = "0123", Description = "Ληξιπρόθεσμο - ΙΚΑ - ΙΚΑ", DebtorId = "KEAO-777", CovidCode = "CV-9",
            ChargesSummary = { ["Χρέωση:"] = 900m, ["Υπόλοιπο:"] = 450m },
            CreditsSummary = { ["Συνολικό Ποσό:"] = 73.25m },
            Charges = { new KeaoCharge { Date = "10/01/2024", Document = "ΑΠΔ-1223", Charge = 900m, Balance = 450m } },
            Credits = { new KeaoCredit { Date = "15/02/2024", Document = "Είσπραξη", MoveCode = "K1", Total = 50m } },
            Settlements =
            {
                new KeaoSettlement
                {
                    Decision = "ΡΥΘ-55", Type = "120 δόσεων", Status = "Ενεργή", Total = 200m,
                    Installments =
                    {
                        new KeaoInstallment { No = "1", Due = "31/01/2025", Amount = 100m, Paid = 100m },
                        new KeaoInstallment { No = "2", Due = "28/02/2099", Amount = 100m, Balance = 100m },
                    },
                },
            },
        };
        var result = new KeaoResult { Agencies = { agency } };
        // BuildItems fills Items from the agencies, and EmailTests reads Items[0] afterwards, so
        // it must run before the result is returned.
        result.BuildItems();
        return result;
    }

    [Fact]
    public void SaveKeao_writes_the_agency_its_charges_credits_and_settlement()
    {
        var path = Path.Combine(_dir, "keao.pdf");
        DebtsPdf.SaveKeao(Keao(), Client, path);

        var text = Text(path);
        Assert.Contains("ΟΦΕΙΛΕΣ ΠΡΟΣ ΤΟ ΔΗΜΟΣΙΟ (Κ.Ε.Α.Ο) - Αλφα ΑΕ - 094014201", text);
        Assert.Contains("ΙΚΑ - 0123", text);
        Assert.Contains("KEAO-777", text);
        Assert.Contains("ΑΠΔ-1223", text);
        Assert.Contains("Είσπραξη", text);
        // The credits summary value 73.25 must appear after its label, without the label's
        // trailing colon.
        Assert.Matches(@"Συνολικό Ποσό\s+73,25", text);
        Assert.Contains("ΡΥΘ-55", text);
        Assert.Contains("Εκκρεμεί", text);
        Assert.Contains("Γενικό Σύνολο", text);
        Assert.Contains("Σελ. 1", text);
    }

    [Fact]
    public void File_names_drop_what_windows_refuses()
    {
        // The slash, colon, quotes and question mark each become an underscore, and the date comes
        // from FetchedAt as yyyy-MM-dd.
        var client = new ClientInfo { Name = "Α/Β: \"Ο.Ε.\"?" };
        var r = new DebtsResult { FetchedAt = new DateTime(2025, 3, 4) };

        Assert.Equal("Οφειλές ΑΑΔΕ Α_Β_ _Ο.Ε.__ 2025-03-04.pdf", DebtsPdf.FileName(client, r));
        Assert.Equal("Οφειλές ΚΕΑΟ Α_Β_ _Ο.Ε.__ 2025-03-04.pdf",
            DebtsPdf.KeaoFileName(client, new KeaoResult { FetchedAt = r.FetchedAt }));
        // A folder name made only of refused characters, dots and spaces falls back to a default
        // name.
        Assert.Equal("Πελάτης", Path.GetFileName(ReportPaths.ClientFolder("/r", " ?*. ")));
    }
}
