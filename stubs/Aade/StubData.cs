// Part of the AADE stand-in (see Program.cs): its data file.
using System.Globalization;
using System.Text.Json;

namespace MyDataDocs.Stubs;

public sealed class StubData
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public List<Taxpayer> Taxpayers { get; set; } = [];
    /// <summary>myDATA documents, each seen by its issuer (transmitted) and its counterpart (received).</summary>
    public List<Document> Documents { get; set; } = [];
    public Registry Registry { get; set; } = new();
    public SmtpAccount Smtp { get; set; } = new();

    public static StubData Load(string path) =>
        JsonSerializer.Deserialize<StubData>(File.ReadAllText(path), Json) ?? new();

    public Taxpayer? ByAfm(string afm) => Taxpayers.FirstOrDefault(t => t.Afm == afm);

    public Taxpayer? ByLogin(string? user, string? password) =>
        Taxpayers.FirstOrDefault(t => t.TaxisUser == user && t.TaxisPassword == password);

    /// <summary>An amount as the Greek pages write it: 1.234,50.</summary>
    public static string Amount(decimal d) => d.ToString("#,##0.00", CultureInfo.GetCultureInfo("el-GR"));
}

/// <summary>The GSIS registry's one user and the names it holds beside the taxpayers'.</summary>
public sealed class Registry
{
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public Dictionary<string, string> Names { get; set; } = [];
}

/// <summary>The SMTP server's one login and its ports (0: any free one).</summary>
public sealed class SmtpAccount
{
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public int SslPort { get; set; }
    public int StartTlsPort { get; set; }
}

public sealed class Taxpayer
{
    public string Afm { get; set; } = "";
    public string Name { get; set; } = "";
    public string TaxisUser { get; set; } = "";
    public string TaxisPassword { get; set; } = "";
    public List<Debt> Debts { get; set; } = [];
    /// <summary>The myDATA REST credentials (aade-user-id and subscription key).</summary>
    public string MyDataUser { get; set; } = "";
    public string MyDataKey { get; set; } = "";
    public List<AadeRequest> Requests { get; set; } = [];
    /// <summary>The months with a monthly report, as yyyy-MM.</summary>
    public List<string> MonthlyReports { get; set; } = [];
    public string Amka { get; set; } = "";
    /// <summary>Employer's registry number (ΑΜΕ), for the employer's sign-in to e-EFKA.</summary>
    public string Ame { get; set; } = "";
    public List<KeaoAgency> Keao { get; set; } = [];
}

/// <summary>One debtor at one KEAO agency, with what its pages show.</summary>
public sealed class KeaoAgency
{
    public string Amo { get; set; } = "";
    public string Description { get; set; } = "";
    public string Am { get; set; } = "";
    public string Name { get; set; } = "";
    public string DebtorId { get; set; } = "";
    public string Office { get; set; } = "";
    public string CovidCode { get; set; } = "";
    public List<KeaoCharge> Charges { get; set; } = [];
    public List<KeaoCredit> Credits { get; set; } = [];
    public List<KeaoSettlement> Settlements { get; set; } = [];
    public List<KeaoDue> Due { get; set; } = [];
    public List<KeaoCurrent> Current { get; set; } = [];
}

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
}

public sealed class KeaoCredit
{
    public string Branch { get; set; } = "";
    public string Date { get; set; } = "";
    public string Document { get; set; } = "";
    public string MoveCode { get; set; } = "";
    public decimal Total { get; set; }
    public decimal Main { get; set; }
    public decimal Extra { get; set; }
    public decimal Surcharges { get; set; }
}

public sealed class KeaoSettlement
{
    public string Branch { get; set; } = "";
    public string Decision { get; set; } = "";
    public decimal Main { get; set; }
    public decimal Extra { get; set; }
    public decimal Interest { get; set; }
    public decimal Total { get; set; }
    public string Type { get; set; } = "";
    public string PayMethod { get; set; } = "";
    public string Status { get; set; } = "";
    public List<KeaoInstallment> Installments { get; set; } = [];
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

/// <summary>A settlement's installments now due, with their analysis.</summary>
public sealed class KeaoDue
{
    public string Branch { get; set; } = "";
    public string Decision { get; set; } = "";
    public string Type { get; set; } = "";
    public decimal Amount { get; set; }
    public List<KeaoInstallment> Details { get; set; } = [];
}

public sealed class KeaoCurrent
{
    public string Date { get; set; } = "";
    public string Document { get; set; } = "";
    public decimal Main { get; set; }
    public decimal Extra { get; set; }
    public decimal Total { get; set; }
}

/// <summary>A request the taxpayer sent to AADE, with AADE's answer once given.</summary>
public sealed class AadeRequest
{
    public string MessageId { get; set; } = "";
    public string CaseNumber { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Group { get; set; } = "";
    public string Department { get; set; } = "";
    public string Submitted { get; set; } = "";
    public string Updated { get; set; } = "";
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string Answer { get; set; } = "";
}

public sealed class Document
{
    public string Mark { get; set; } = "";
    public string Uid { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string? IssuerName { get; set; }
    public string Counterpart { get; set; } = "";
    public string? CounterpartName { get; set; }
    public string Type { get; set; } = "";
    public string Series { get; set; } = "";
    public string Aa { get; set; } = "";
    public string Date { get; set; } = "";
    public decimal Net { get; set; }
    public decimal Vat { get; set; }
    public decimal Withheld { get; set; }
    public string? CancelledBy { get; set; }
    /// <summary>What the provider's link gives: "pdf", "html", or null for no link.</summary>
    public string? Link { get; set; }
}

/// <summary>A debt to AADE; a regulated one belongs to an arrangement and has installments.</summary>
public sealed class Debt
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Due { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Surcharges { get; set; }
    public string PaymentCode { get; set; } = "";
    public bool Regulated { get; set; }
    public string Arrangement { get; set; } = "";
    public Discount? Discount { get; set; }
    public List<Installment> Installments { get; set; } = [];

    public decimal Total => Amount + Surcharges;
    /// <summary>What is left to pay: the unpaid installments, or the whole debt without them.</summary>
    public decimal Remaining => Installments.Count == 0 ? Total : Installments.Sum(i => i.Amount - i.Paid);
    public bool Overdue => DateTime.TryParseExact(Due, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                           && d < DateTime.Today;
}

public sealed class Discount
{
    public string Until { get; set; } = "";
    public decimal Amount { get; set; }
}

public sealed class Installment
{
    public int No { get; set; }
    public string Due { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Paid { get; set; }
}
