// Part of the AADE stand-in (see Program.cs): myDATA REST (RequestTransmittedDocs, RequestDocs) and
// the providers' links to the documents' PDFs.
using System.Globalization;
using System.Xml.Linq;

namespace MyDataDocs.Stubs;

internal static class MyDataApi
{
    /// <summary>Small, so the sample data spans several pages.</summary>
    public const int PageSize = 2;
    private static readonly XNamespace Ns = "http://www.aade.gr/myDATA/invoice/v1.0";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static IResult Docs(HttpContext ctx, StubState st, bool transmitted)
    {
        var h = ctx.Request.Headers;
        var tp = st.Data.Taxpayers.FirstOrDefault(t => t.MyDataUser.Length > 0
            && t.MyDataUser == h["aade-user-id"].ToString() && t.MyDataKey == h["Ocp-Apim-Subscription-Key"].ToString());
        if (tp is null)
            return Results.Content("Αδυναμία πιστοποίησης: λάθος aade-user-id ή κλειδί.", statusCode: 401);
        var q = ctx.Request.Query;
        if (!DateTime.TryParseExact(q["dateFrom"], "dd/MM/yyyy", Inv, DateTimeStyles.None, out var from)
            || !DateTime.TryParseExact(q["dateTo"], "dd/MM/yyyy", Inv, DateTimeStyles.None, out var to)
            || !long.TryParse(q["mark"], out var mark))
            return Results.Content(Error("Λάθος παράμετροι: mark, dateFrom, dateTo (dd/MM/yyyy)."), "application/xml", statusCode: 400);

        var docs = st.Data.Documents
            .Where(d => (transmitted ? d.Issuer : d.Counterpart) == tp.Afm && long.Parse(d.Mark) > mark)
            .Where(d => DateTime.ParseExact(d.Date, "yyyy-MM-dd", Inv) is var day && day >= from && day <= to)
            .OrderBy(d => long.Parse(d.Mark)).ToList();
        // The cursor is the index of the next document; the partition names the taxpayer and side.
        int start = int.TryParse(q["nextRowKey"], out var k) ? k : 0;
        var page = docs.Skip(start).Take(PageSize).ToList();

        var root = new XElement(Ns + "RequestedDoc");
        if (start + PageSize < docs.Count)
            root.Add(new XElement(Ns + "continuationToken",
                new XElement(Ns + "nextPartitionKey", $"{tp.Afm}-{(transmitted ? "T" : "R")}"),
                new XElement(Ns + "nextRowKey", start + PageSize)));
        var link = $"{ctx.Request.Scheme}://{ctx.Request.Host}/provider/";
        root.Add(new XElement(Ns + "invoicesDoc", page.Select(d => Invoice(d, link))));
        if (start == 0)
            root.Add(new XElement(Ns + "cancelledInvoicesDoc", docs.Where(d => d.CancelledBy is not null).Select(d =>
                new XElement(Ns + "cancelledInvoice", new XElement(Ns + "invoiceMark", d.Mark),
                    new XElement(Ns + "cancellationMark", d.CancelledBy), new XElement(Ns + "cancellationDate", d.Date)))));
        return Results.Content(root.ToString(SaveOptions.DisableFormatting), "application/xml; charset=utf-8");
    }

    private static string Error(string message) =>
        new XElement("ResponseDoc", new XElement("response", new XElement("statusCode", "ValidationError"),
            new XElement("errors", new XElement("error", new XElement("message", message), new XElement("code", "101"))))).ToString();

    /// <summary>
    /// Every party gets country GR in this stub, whereas myDATA gives each party's own country,
    /// which can be a foreign one.
    /// </summary>
    private static XElement Party(string name, string vat, string? title) =>
        new(Ns + name, new XElement(Ns + "vatNumber", vat), new XElement(Ns + "country", "GR"),
            title is null ? null : new XElement(Ns + "name", title));

    /// <summary>
    /// The summary in this stub always has zero deductions and a gross of net plus VAT minus
    /// withheld, and the currency is always EUR. In myDATA, totalDeductionsAmount carries the
    /// document's deductions, and totalGrossValue also adds fees, stamp duty and other taxes and
    /// subtracts those deductions.
    /// </summary>
    private static XElement Invoice(Document d, string link) => new(Ns + "invoice",
        new XElement(Ns + "uid", d.Uid),
        new XElement(Ns + "mark", d.Mark),
        d.CancelledBy is null ? null : new XElement(Ns + "cancelledByMark", d.CancelledBy),
        d.Link is null ? null : new XElement(Ns + "downloadingInvoiceUrl", link + d.Uid),
        Party("issuer", d.Issuer, d.IssuerName),
        d.Counterpart.Length == 0 ? null : Party("counterpart", d.Counterpart, d.CounterpartName),
        new XElement(Ns + "invoiceHeader", new XElement(Ns + "series", d.Series), new XElement(Ns + "aa", d.Aa),
            new XElement(Ns + "issueDate", d.Date), new XElement(Ns + "invoiceType", d.Type), new XElement(Ns + "currency", "EUR")),
        new XElement(Ns + "invoiceSummary",
            new XElement(Ns + "totalNetValue", d.Net.ToString(Inv)), new XElement(Ns + "totalVatAmount", d.Vat.ToString(Inv)),
            new XElement(Ns + "totalWithheldAmount", d.Withheld.ToString(Inv)), new XElement(Ns + "totalDeductionsAmount", "0"),
            new XElement(Ns + "totalGrossValue", (d.Net + d.Vat - d.Withheld).ToString(Inv))));

    /// <summary>
    /// The provider's page for a document; with "/pdf" its PDF. A document whose link is "html"
    /// answers a page either way, as a provider that wants a visit first.
    /// </summary>
    public static IResult Provider(StubState st, string uid, bool pdf)
    {
        var d = st.Data.Documents.FirstOrDefault(x => x.Uid == uid && x.Link is not null);
        if (d is null) return Results.NotFound();
        if (!pdf || d.Link == "html")
            return SignIn.Html($"<h1>Παραστατικό {d.Series}-{d.Aa}</h1><p>ΜΑΡΚ {d.Mark}</p><a href=\"{uid}/pdf\">PDF</a>");
        return Results.File(SimplePdf.Make(
        [
            $"Invoice {d.Series}-{d.Aa} type {d.Type}", $"MARK {d.Mark}  UID {d.Uid}", $"Issue date {d.Date}",
            $"Issuer VAT {d.Issuer}", $"Counterpart VAT {d.Counterpart}",
            $"Net {d.Net.ToString("0.00", Inv)}  VAT {d.Vat.ToString("0.00", Inv)}  Gross {(d.Net + d.Vat - d.Withheld).ToString("0.00", Inv)}",
        ]), "application/pdf");
    }
}
