using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MyDataDocs.Core;

/// <summary>
/// Λογική και για τις δύο πλευρές:
///  • ΕΣΟΔΑ από <c>RequestTransmittedDocs</c> (τα παραστατικά που διαβίβασες)
///  • ΕΞΟΔΑ από <c>RequestDocs</c> (τα τιμολόγια που σου εξέδωσαν άλλοι)
///
/// Ακυρώσεις: το ακυρωτικό είναι δικό του mark. Οι σελίδες ΚΑΙ των δύο κλήσεων
/// δίνουν ζεύγη «ακυρωμένο mark → ακυρωτικό mark», που διασταυρώνονται με όλα τα παραστατικά.
/// </summary>
public static class DocService
{
    public static async Task<FetchResult> FetchAsync(MyDataClient api, ClientInfo client,
        DateTime from, DateTime to, CancellationToken ct = default, IProgress<string>? progress = null,
        FetchSides sides = FetchSides.Both)
    {
        IReadOnlyList<MyDataPage> received = Array.Empty<MyDataPage>();

        // Transmitted documents are fetched for every side, as those of an expense type are the
        // client's own expenses; received ones for Both and ExpensesOnly. A side that is not
        // fetched stays an empty page list.
        progress?.Report($"{client.Name}: έσοδα…");
        var transmitted = await api.RequestAllAsync(MyDataClient.EndpointTransmitted, from, to, ct, progress);
        if (sides != FetchSides.IncomeOnly)
        {
            progress?.Report($"{client.Name}: έξοδα…");
            received = await api.RequestAllAsync(MyDataClient.EndpointReceived, from, to, ct, progress);
        }
        var result = Build(client, from, to, transmitted, received);
        // Each partial result holds only its own side, so Merge can put the two back together.
        if (sides == FetchSides.IncomeOnly) result.Expenses.Clear();
        if (sides == FetchSides.ExpensesOnly) result.Income.Clear();
        return result;
    }

    /// <summary>
    /// Συγχώνευση μερικής λήψης στο προηγούμενο αποτέλεσμα: σε «μόνο έσοδα»/«μόνο έξοδα»
    /// αντικαθιστά μόνο την πλευρά που ζητήθηκε, ώστε να μένει ενιαία λίστα.
    /// </summary>
    public static FetchResult Merge(FetchResult? previous, FetchResult fresh, FetchSides sides)
    {
        // The previous result is reused only for the same range, otherwise the merged lists would
        // span two periods. Build stores From/To as dates without a time, so both results must
        // come from Build.
        if (previous == null || sides == FetchSides.Both
            || previous.From != fresh.From || previous.To != fresh.To)
            return fresh;

        var merged = new FetchResult { Client = fresh.Client, From = fresh.From, To = fresh.To };
        merged.Income.AddRange(sides == FetchSides.IncomeOnly ? fresh.Income : previous.Income);
        merged.Expenses.AddRange(sides == FetchSides.ExpensesOnly ? fresh.Expenses : previous.Expenses);
        return merged;
    }

    /// <summary>
    /// Χτίζει το αποτέλεσμα από σελίδες myDATA. Δεν κάνει κλήσεις δικτύου, ώστε
    /// να ελέγχεται με τεχνητά δεδομένα.
    /// </summary>
    public static FetchResult Build(ClientInfo client, DateTime from, DateTime to,
        IReadOnlyList<MyDataPage> transmitted, IReadOnlyList<MyDataPage> received)
    {
        var result = new FetchResult { Client = client, From = from.Date, To = to.Date };

        // If the same cancelled mark appears more than once, the last page wins. Received pages
        // come after transmitted ones, so they override.
        var cancellations = new Dictionary<string, string>(); // cancelled mark -> cancelling mark
        foreach (var page in transmitted.Concat(received))
            foreach (var kv in page.Cancellations)
                cancellations[kv.Key] = kv.Value;

        // Keys carry a T or R prefix, so the same mark returned by both calls yields two records.
        // Only repeats within one call are dropped.
        var seen = new HashSet<string>();

        // ── ΕΣΟΔΑ: αυτά που διαβιβάσατε (τα παραστατικά εξόδων πάνε στα έξοδα) ──
        foreach (var inv in transmitted.SelectMany(p => p.Invoices))
        {
            if (!InRange(inv, from, to) || !seen.Add("T" + inv.Mark)) continue;
            bool expenseSide = InvoiceTypes.IsExpenseSide(inv.InvoiceType);
            var rec = ToRecord(client, inv,
                expenseSide ? DocSide.Expense : DocSide.Income,
                inv.CounterpartVat, inv.CounterpartName, cancellations);
            // Marks expense documents that the client transmitted itself, as opposed to ones
            // issued by others.
            rec.SelfTransmitted = expenseSide;
            (expenseSide ? result.Expenses : result.Income).Add(rec);
        }

        // ── ΕΞΟΔΑ: αυτά που σου εξέδωσαν άλλοι ──
        foreach (var inv in received.SelectMany(p => p.Invoices))
        {
            if (!InRange(inv, from, to) || !seen.Add("R" + inv.Mark)) continue;
            result.Expenses.Add(ToRecord(client, inv, DocSide.Expense,
                inv.IssuerVat, inv.IssuerName, cancellations));
        }

        Sort(result.Income);
        Sort(result.Expenses);
        return result;
    }

    private static bool InRange(RawInvoice inv, DateTime from, DateTime to)
    {
        // Χωρίς ημερομηνία δεν πετάμε τίποτα — το ζητήσαμε μέσα από το εύρος.
        if (inv.IssueDate == null) return true;
        // Inclusive at both ends; only the date part of the bounds is used.
        return inv.IssueDate.Value >= from.Date && inv.IssueDate.Value <= to.Date;
    }

    private static void Sort(List<DocRecord> list) =>
        list.Sort((a, b) =>
        {
            // Nullable.Compare puts records without a date first. Marks are zero-padded to 20
            // characters so numeric marks sort by value: "9" becomes "000…9" and sorts before
            // "000…10". Marks longer than 20 characters are compared unpadded.
            int c = Nullable.Compare(a.IssueDate, b.IssueDate);
            return c != 0 ? c : string.CompareOrdinal(a.Mark.PadLeft(20, '0'), b.Mark.PadLeft(20, '0'));
        });

    /// <summary>
    /// The caller picks the counterpart: the receiver for transmitted documents and the issuer for
    /// received ones.
    /// </summary>
    private static DocRecord ToRecord(ClientInfo client, RawInvoice inv, DocSide side,
        string? cpAfm, string? cpName, IReadOnlyDictionary<string, string> cancellations)
    {
        // Αν το αρχείο έδωσε γενικό σύνολο (totalGrossValue), το χρησιμοποιούμε·
        // αλλιώς προκύπτει ως καθαρή αξία + ΦΠΑ.
        decimal total = inv.TotalGross != 0m ? inv.TotalGross : inv.TotalNet + inv.TotalVat;

        // Example: with TotalGross 0, net 100.00 and VAT 24.00, Gross is 124.00. A genuine gross
        // of zero also falls back to net plus VAT.
        return new DocRecord
        {
            ClientName = client.Name,
            ClientAfm = client.Afm,
            Side = side,
            IssueDate = inv.IssueDate,
            InvoiceType = inv.InvoiceType,
            Series = inv.Series,
            Number = inv.Aa,
            Mark = inv.Mark,
            Uid = inv.Uid,
            CounterpartAfm = cpAfm,
            CounterpartName = cpName,
            Net = inv.TotalNet,
            Vat = inv.TotalVat,
            Withheld = inv.TotalWithheld,
            Deductions = inv.TotalDeductions,
            Gross = total,
            // Το ακυρωτικό mark του ίδιου του τιμολογίου· αλλιώς όποιο βρέθηκε
            // στις ακυρώσεις των σελίδων.
            CancelledByMark = inv.CancelledByMark
                              ?? (cancellations.TryGetValue(inv.Mark, out var c) ? c : null),
            DownloadUrl = inv.DownloadingInvoiceUrl,
            PdfState = string.IsNullOrWhiteSpace(inv.DownloadingInvoiceUrl) ? PdfState.None : PdfState.Received,
        };
    }
}
