using System.Text.Json;

namespace MyDataDocs.Core;

/// <summary>Single debt item (unregulated obligation or instalment plan).</summary>
public sealed class DebtItem
{
    public string Title { get; set; } = "";
    public string PaymentCode { get; set; } = "";
    /// <summary>Whether this debt is under an instalment plan (ρυθμισμένη).</summary>
    public bool Regulated { get; set; }
    /// <summary>Column key → value, preserving table order.</summary>
    public Dictionary<string, string> Columns { get; set; } = new();
    public Dictionary<string, string>? Discount { get; set; }
    /// <summary>Parsed instalment rows (usually one).</summary>
    public List<Dictionary<string, string>> Installments { get; set; } = new();
    /// <summary>Set when AADE itself flags this debt as new (αρχική == "Ν").</summary>
    public bool IsNew { get; set; }

    // Convenience accessors matching old UI fields
    public decimal Amount
    {
        get
        {
            // Keys are tried in priority order, each against every column, so a "Συνολικό
            // Υπόλοιπο" column wins over a plain "Υπόλοιπο" one wherever it sits. If nothing
            // matches, the amount is 0.
            foreach (var key in new[] { "Συνολικό Υπόλοιπο", "Υπόλοιπο", "Ποσό" })
            {
                foreach (var (k, v) in Columns)
                    if (k.Contains(key, StringComparison.OrdinalIgnoreCase))
                        return AadeDebts.ParseNumber(v);
            }
            return 0;
        }
    }

    /// <summary>Λήξη of the first installment with outstanding balance, error code as fallback.</summary>
    public string Due
    {
        get
        {
            foreach (var inst in Installments)
            {
                var bal = inst.FirstOrDefault(kv => kv.Key.Contains("Υπόλοιπο")).Value;
                var exp = inst.FirstOrDefault(kv => kv.Key.Contains("λήξης", StringComparison.OrdinalIgnoreCase)).Value;
                // An instalment with no balance column counts as outstanding. One whose balance
                // parses to 0 is skipped as paid.
                if (!string.IsNullOrEmpty(exp) && (bal is null || AadeDebts.ParseNumber(bal) != 0)) return exp;
            }
            // Yields "" when neither an instalment nor a column carries a due date.
            return Columns.FirstOrDefault(kv => kv.Key.Contains("Λήξη", StringComparison.OrdinalIgnoreCase)).Value ?? ""; 
        }
    }

    /// <summary>Stable key for identifying this debt across fetches.</summary>
    public string Key => PaymentCode.Length > 0
        ? "TO:" + PaymentCode.Replace(" ", "")
        : (Regulated ? "R:" : "U:") + Title + "|" + string.Join("|", Columns.Where(kv => !kv.Key.Contains("Υπόλοιπο")).Select(kv => kv.Value));
    public string Source { get; set; } = "ΑΑΔΕ";
}

/// <summary>Result of fetching and parsing debts from AADE or enfia.gr.</summary>
public sealed class DebtsResult
{
    /// <summary>AΦΜ of the queried entity (useful when fetched from enfia.gr).</summary>
    public string? Afm { get; set; }
    public string Source { get; set; } = "ΑΑΔΕ";
    /// <summary>
    /// Local time, taken when the result object is constructed.
    /// </summary>
    public DateTime FetchedAt { get; set; } = DateTime.Now;

    /// <summary>Raw summary values: unreg_total, reg_total, grand_total, receipts_total, rigled_total.</summary>
    public Dictionary<string, decimal> Summary { get; set; } = new();

    /// <summary>Convenience getter with 0 default.</summary>
    public decimal Get(string key) => Summary.TryGetValue(key, out var v) ? v : 0;

    /// <summary>
    /// Summed from the two partial totals. The stored "grand_total" value is not read here.
    /// </summary>
    public decimal GrandTotal => Get("unreg_total") + Get("reg_total");
    public List<DebtItem> Unregulated { get; set; } = new();
    public List<DebtItem> Regulated { get; set; } = new();
    public IEnumerable<DebtItem> All => Unregulated.Concat(Regulated);
    public List<string> Warnings { get; set; } = new();
}

public sealed class DebtsException : AadeApiException
{
    public DebtsException(string message) : base(message, null) { }
}
