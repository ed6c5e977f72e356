namespace MyDataDocs.Core;

/// <summary>An installment settlement at a KEAO branch, with its installments.</summary>
public sealed class KeaoSettlement
{
    public string Branch { get; set; } = "";
    public string Decision { get; set; } = "";
    public string Type { get; set; } = "";
    public decimal Main { get; set; }
    public decimal Extra { get; set; }
    public decimal Interest { get; set; }
    public decimal Total { get; set; }
    public string PayMethod { get; set; } = "";
    public string Status { get; set; } = "";             // Ενεργή / Έληξε
    public List<KeaoInstallment> Installments { get; set; } = new();
    /// <summary>
    /// The comparison is trimmed and case-insensitive under the current culture. Any status other
    /// than «Ενεργή», including empty, counts as inactive.
    /// </summary>
    public bool IsActive => Status.Trim().Equals("Ενεργή", StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Latest installment due date — the overall end of the plan, for the table hint.</summary>
    public string LastDue => Installments
        .Select(i => (i.Due, Date: Keao.ParseDate(i.Due)))
        .Where(x => x.Date is not null)
        .OrderBy(x => x.Date)
        .Select(x => x.Due)
        .LastOrDefault() ?? "";

    /// <summary>
    /// With installments, the remaining amount is the sum of their balances and Total is ignored.
    /// For example, balances 200 and 150 give 350 even if Total is 1000. With no installments,
    /// Total is used.
    /// </summary>
    public decimal Remaining => Installments.Count > 0
        ? Installments.Sum(i => i.Balance) : Total;
}

public sealed class KeaoInstallment
{
    public string No { get; set; } = "";
    public string Due { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Paid { get; set; }
    public decimal Balance { get; set; }
    public decimal Surcharge { get; set; }
}

/// <summary>Installments due for a settlement decision, with their details.</summary>
public sealed class KeaoDueInstallment
{
    public string Branch { get; set; } = "";
    public string Decision { get; set; } = "";
    public string Type { get; set; } = "";
    public decimal Amount { get; set; }
    public List<KeaoInstallment> Details { get; set; } = new();
}

public sealed class KeaoCurrentDebt
{
    public string Date { get; set; } = "";
    public string Document { get; set; } = "";
    public decimal Main { get; set; }
    public decimal Extra { get; set; }
    public decimal Total { get; set; }
}

/// <summary>A credit recorded for a debtor, with its movement code.</summary>
public sealed class KeaoCredit
{
    public string Branch { get; set; } = "";
    public string Date { get; set; } = "";
    public string Document { get; set; } = "";
    public decimal Total { get; set; }       // the amount credited
    public decimal Main { get; set; }
    public decimal Extra { get; set; }
    public decimal Surcharges { get; set; }
    public string MoveCode { get; set; } = "";
}

/// <summary>A debt record ("οφειλή") from the KEAO «Αναλυτισμενα Ποσά» sheet.</summary>
public sealed class KeaoCharge
{
    public string Branch { get; set; } = "";
    public string Date { get; set; } = "";
    public string Document { get; set; } = "";
    public string Certification { get; set; } = "";
    public decimal Charge { get; set; }
    public decimal Balance { get; set; }
    public decimal Credit { get; set; }
    public decimal Discount { get; set; }
    public decimal WriteOff { get; set; }
    public decimal Extra { get; set; }
    public decimal ExtraDiscount { get; set; }
    /// <summary>
    /// PdfBalance adds this to Balance; Balance itself stays as read.
    /// </summary>
    public decimal ExtraFromCurrent { get; set; }
    /// <summary>Balance with the extra from the current part folded in.</summary>
    public decimal PdfBalance => Balance + ExtraFromCurrent;
}

/// <summary>
/// One debtor at one KEAO agency: summaries, charges, credits, settlements,
/// due installments and current debts.
/// </summary>
public sealed class KeaoAgency
{
    public string Amo { get; set; } = "";
    public string Description { get; set; } = "";
    public string Am { get; set; } = "";
    public string Name { get; set; } = "";
    public string DebtorId { get; set; } = "";
    public string Office { get; set; } = "";
    public string CovidCode { get; set; } = "";
    /// <summary>
    /// Keyed by the sheet's label text, which Get looks up.
    /// </summary>
    public Dictionary<string, decimal> ChargesSummary { get; set; } = new();
    public Dictionary<string, decimal> CreditsSummary { get; set; } = new();
    public List<KeaoCharge> Charges { get; set; } = new();
    public List<KeaoCredit> Credits { get; set; } = new();
    public List<KeaoSettlement> Settlements { get; set; } = new();
    public List<KeaoDueInstallment> DueInstallments { get; set; } = new();
    public List<KeaoCurrentDebt> Current { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Labels must match exactly, trailing colon included, as in "Υπόλοιπο:". A missing label reads
    /// as 0.
    /// </summary>
    public decimal Get(string label) =>
        ChargesSummary.TryGetValue(label, out var v) ? v : 0m;

    /// <summary>The summary's «Υπόλοιπο» plus the extra amounts of the current debts.</summary>
    public decimal Balance
    {
        get
        {
            var current = Current.Count == 0 ? 0m : Current.Sum(c => c.Extra);
            // Only the summary figure is rounded, to 2 places with banker's rounding (1234.565 →
            // 1234.56). Current extras are added unrounded, so 1234.56 + 10.25 = 1244.81.
            return Math.Round(Get("Υπόλοιπο:"), 2) + current;
        }
    }

    /// <summary>
    /// Expired settlements are left out even when their installments still carry a balance.
    /// </summary>
    public decimal SettlementsTotal => Settlements.Where(s => s.IsActive).Sum(s => s.Remaining);

    /// <summary>Heading from the agency description and AMO; just the AMO when there is no description.</summary>
    public string Title
    {
        get
        {
            var agency = Keao.CleanAgency(Description);
            // When CleanAgency yields null or empty, the title is the AMO alone; otherwise it is
            // "agency - AMO".
            return string.IsNullOrEmpty(agency) ? Amo : agency + " - " + Amo;
        }
    }
}
