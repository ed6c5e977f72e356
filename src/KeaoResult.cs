/*
 * Holds e-ΕΦΚΑ (ΚΕΑΟ) debt data grouped by agency and flattens it into DebtItem rows: one per
 * charge with a nonzero PDF balance and one per active settlement. BuildItems must run before
 * MarkNew, because MarkNew compares the Items lists of two scans. Items are matched on a text key
 * made from their title and their document or decision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace MyDataDocs.Core;

/// <summary>Δομημένα δεδομένα οφειλών e-ΕΦΚΑ (ΚΕΑΟ).</summary>
public sealed class KeaoResult
{
    public DateTime FetchedAt { get; set; } = DateTime.Now;
    public string Source { get; set; } = "e-ΕΦΚΑ";
    public List<KeaoAgency> Agencies { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// Unregulated, Regulated and Total are recomputed from Agencies on every read, so they stay
    /// current even when Items is stale.
    /// </summary>
    public decimal Unregulated => Agencies.Sum(a => a.Balance);
    public decimal Regulated => Agencies.Sum(a => a.SettlementsTotal);
    public decimal Total => Unregulated + Regulated;
    public List<DebtItem> Items { get; set; } = new();

    public void BuildItems()
    {
        // A fresh list is created so that repeated calls do not duplicate rows.
        Items = new();
        foreach (var a in Agencies)
        {
            // Charges whose PDF balance is exactly zero are left out of the items.
            foreach (var c in a.Charges.Where(c => c.PdfBalance != 0m))
                Items.Add(new DebtItem
                {
                    Source = "ΚΕΑΟ", Regulated = false, PaymentCode = a.DebtorId,
                    Title = $"ΚΕΑΟ {Keao.CleanAgency(a.Description)} — {c.Document}".Trim(),
                    Columns = new()
                    {
                        ["Φορέας"] = a.Title, ["Κλάδος"] = c.Branch,
                        ["Ημ/νία Έκδοσης"] = c.Date, ["Παραστατικό"] = c.Document,
                        ["Βεβαίωση"] = c.Certification,
                        ["Υπόλοιπο"] = Keao.Format(c.PdfBalance),
                    }
                });
            // Inactive settlements produce no item, so their installments never appear.
            foreach (var p in a.Settlements.Where(s => s.IsActive))
            {
                Items.Add(new DebtItem
                {
                    Source = "ΚΕΑΟ", Regulated = true, PaymentCode = a.DebtorId,
                    Title = $"ΚΕΑΟ ρύθμιση {p.Type} {p.Decision}".Trim(),
                    Columns = new()
                    {
                        ["Φορέας"] = a.Title, ["Απόφαση"] = p.Decision, ["Κατάσταση"] = p.Status,
                        ["Συνολικό Υπόλοιπο"] = Keao.Format(p.Remaining),
                    },
                    Installments = p.Installments.Select(i => new Dictionary<string, string>
                    {
                        ["Α/Α"] = i.No, ["Ημ/νία λήξης"] = i.Due, ["Ποσό Δόσης"] = Keao.Format(i.Amount),
                        ["Καταβληθέν"] = Keao.Format(i.Paid), ["Υπόλοιπο"] = Keao.Format(i.Balance),
                        ["Προσαύξηση"] = Keao.Format(i.Surcharge),
                    }).ToList(),
                });
            }
        }
    }

    /// <summary>Νέες εγγραφές έναντι προηγούμενου σαρώματος (ίδια λογική
    /// με την ΑΑΔΕ). Επιστρέφει το πλήθος νέων.</summary>
    public static int MarkNew(KeaoResult current, KeaoResult? previous)
    {
        // Without a previous scan nothing is flagged, and each IsNew keeps its current value.
        if (previous == null) return 0;
        var known = previous.Items.Select(KeyOf).ToHashSet();
        int n = 0;
        foreach (var it in current.Items)
            if (it.IsNew = !known.Contains(KeyOf(it))) n++;
        return n;
    }

    /// <summary>
    /// Charges are keyed by their Παραστατικό, settlements by their Απόφαση, and an empty string is
    /// used if neither column exists.
    /// </summary>
    public static string KeyOf(DebtItem d) =>
        "KEAO:" + d.Title + "|"
        + (d.Columns.TryGetValue("Παραστατικό", out var doc) ? doc
           : d.Columns.GetValueOrDefault("Απόφαση", ""));
}

/// <summary>
/// Deriving from AadeApiException lets handlers for that type also catch ΚΕΑΟ failures.
/// </summary>
public sealed class KeaoException : AadeApiException
{
    public KeaoException(string message) : base(message, null) { }
}
