/*
 * Holds one parsed page of a myDATA response: its invoices as RawInvoice values with header,
 * parties and summary totals, the cancellations it reports, and the continuation keys for fetching
 * the next page.
 */
namespace MyDataDocs.Core;

/// <summary>Raw document as returned by AADE.</summary>
public sealed class RawInvoice
{
    public string Mark { get; init; } = "";
    public string Uid { get; init; } = "";
    public string IssuerVat { get; init; } = "";
    public string? IssuerName { get; init; }
    public string CounterpartVat { get; init; } = "";
    public string? CounterpartName { get; init; }
    public DateTime? IssueDate { get; init; }
    public string Series { get; init; } = "";
    public string Aa { get; init; } = "";
    public string InvoiceType { get; init; } = "";
    public decimal TotalNet { get; init; }
    public decimal TotalVat { get; init; }
    public decimal TotalWithheld { get; init; }
    public decimal TotalDeductions { get; init; }
    public decimal TotalGross { get; init; }
    public string? CancelledByMark { get; init; }
    public string? DownloadingInvoiceUrl { get; init; }
}

public sealed class MyDataPage
{
    public string? NextPartitionKey { get; set; }
    public string? NextRowKey { get; set; }
    /// <summary>
    /// Both keys must be non-empty; a page with only one key ends paging in RequestAllAsync.
    /// </summary>
    public bool HasMore => !string.IsNullOrEmpty(NextPartitionKey) && !string.IsNullOrEmpty(NextRowKey);
    public List<RawInvoice> Invoices { get; } = new();

    /// <summary>cancelledMark → cancellationMark.</summary>
    public Dictionary<string, string> Cancellations { get; } = new();
}
