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
        var p = Process.Start(new ProcessStartInfo("pdftotext", ["-layout", pdf, "-"]) { RedirectStandardOutput = true })!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }

    private static Dictionary<string, string> Inst(string no, string due, string amount, string balance) =>
        new() { ["Α/Α"] = no, ["Ημ/νία λήξης"] = due, ["Ποσό Δόσης"] = amount, ["Υπόλοιπο"] = balance };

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
        Assert.Contains("Σελ. 1", text);
    }
}
