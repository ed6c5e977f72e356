using System.Globalization;
using System.Net.Http;
using System.Xml.Linq;

namespace MyDataDocs.Core;

/// <summary>
/// Pure helpers for the XML the myDATA REST API returns.
/// The parsing is static and dependency-free so it can be unit-tested with sample XML.
/// </summary>
public static class MyDataXml
{
    public const string SerializationNs = "http://schemas.microsoft.com/2003/10/Serialization/";

    /// <summary>
    /// The test environment sometimes wraps the document inside an XML string literal
    /// (&lt;string xmlns="http://schemas.microsoft.com/2003/10/Serialization/"&gt;...&lt;/string&gt;).
    /// This strips that wrapper (possibly nested, possibly &amp;lt;-escaped) and returns the inner markup.
    /// </summary>
    public static string Unwrap(string body)
    {
        string text = (body ?? "").Trim().TrimStart('\uFEFF');
        // At most three passes, so up to three nested wrappers are peeled. Anything deeper is
        // returned still wrapped.
        for (int pass = 0; pass < 3; pass++)
        {
            // Text that is not markup, or does not parse, ends the loop and is returned as it is.
            if (!text.StartsWith('<'))
                break;
            XElement root;
            try { root = XElement.Parse(text, LoadOptions.None); }
            catch (System.Xml.XmlException) { break; }
            // Only a childless "string" element in the serialization namespace or in no namespace
            // is peeled. Any other root is the real document.
            if (root.Name.LocalName != "string" ||
                (root.Name.NamespaceName != SerializationNs && root.Name.NamespaceName.Length != 0) ||
                root.HasElements)
                break;
            // Value decodes the &lt; escapes, so the inner markup can be parsed on the next pass.
            text = root.Value.Trim().TrimStart('\uFEFF');
        }
        return text;
    }

    /// <summary>Parses one page (up to 100 invoices) of the requestTransmittedDocs response.</summary>
    public static MyDataPage ParsePage(string body)
    {
        string xml = Unwrap(body);
        XElement root;
        try { root = XElement.Parse(xml); }
        catch (System.Xml.XmlException ex)
        {
            throw new MyDataException("Η ΑΑΔΕ έστειλε απάντηση που δεν διαβάζεται (όχι έγκυρο XML).", ex);
        }
        ThrowIfErrorResponse(root);

        var page = new MyDataPage();
        // Paging tokens are looked for under continuationToken first, then as direct children of
        // the root, then anywhere. Blank tokens become null.
        XElement paging = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "continuationToken") ?? root;
        page.NextPartitionKey = NullIfEmpty(Child(paging, "nextPartitionKey")?.Value
            ?? root.Descendants().FirstOrDefault(e => e.Name.LocalName == "nextPartitionKey")?.Value);
        page.NextRowKey = NullIfEmpty(Child(paging, "nextRowKey")?.Value
            ?? root.Descendants().FirstOrDefault(e => e.Name.LocalName == "nextRowKey")?.Value);

        // Only invoice elements directly under invoicesDoc count, so elements with the same name
        // elsewhere are not read as invoices.
        foreach (XElement inv in root.Descendants().Where(e => e.Name.LocalName == "invoice" &&
                                                               e.Parent?.Name.LocalName == "invoicesDoc"))
            page.Invoices.Add(ParseInvoice(inv));

        foreach (XElement ci in root.Descendants().Where(e => e.Name.LocalName == "cancelledInvoice"))
        {
            string? mark = Child(ci, "invoiceMark")?.Value.Trim();
            string? cm = Child(ci, "cancellationMark")?.Value.Trim();
            // Entries without invoiceMark are dropped. A missing cancellation mark is stored as
            // "?". A repeated mark keeps the last value.
            if (!string.IsNullOrEmpty(mark))
                page.Cancellations[mark] = string.IsNullOrEmpty(cm) ? "?" : cm;
        }
        return page;
    }

    private static void ThrowIfErrorResponse(XElement root)
    {
        string n = root.Name.LocalName;
        // Only these root names are checked. A root of another name, or one with no non-empty
        // message or code, is parsed as a page.
        if (n == "ResponseDoc" || n == "ResponseType" || n == "response")
        {
            var msgs = root.Descendants()
                .Where(e => e.Name.LocalName == "message")
                .Select(e => e.Value.Trim()).Where(s => s.Length > 0).Take(3).ToList();
            var codes = root.Descendants()
                .Where(e => e.Name.LocalName == "code")
                .Select(e => e.Value.Trim()).Where(s => s.Length > 0).Take(3).ToList();
            if (msgs.Count > 0 || codes.Count > 0)
                throw new MyDataException("Η ΑΑΔΕ επέστρεψε σφάλμα: " + string.Join("; ", msgs.Count > 0 ? msgs : codes));
        }
    }

    /// <summary>Parses one invoice element.</summary>
    internal static RawInvoice ParseInvoice(XElement inv)
    {
        XElement? hdr = Child(inv, "invoiceHeader");
        XElement? sum = Child(inv, "invoiceSummary");
        XElement? issuer = Child(inv, "issuer");
        XElement? cpt = Child(inv, "counterpart");
        // A missing section gives "" for the identifiers, null for names and date, and 0 for
        // amounts.
        return new RawInvoice
        {
            Mark = Child(inv, "mark")?.Value.Trim() ?? "",
            Uid = Child(inv, "uid")?.Value.Trim() ?? "",
            CancelledByMark = NullIfEmpty(Child(inv, "cancelledByMark")?.Value),
            DownloadingInvoiceUrl = NullIfEmpty(Child(inv, "downloadingInvoiceUrl")?.Value),
            IssuerVat = Child(issuer, "vatNumber")?.Value.Trim() ?? "",
            IssuerName = NullIfEmpty(Child(issuer, "name")?.Value),
            CounterpartVat = Child(cpt, "vatNumber")?.Value.Trim() ?? "",
            CounterpartName = NullIfEmpty(Child(cpt, "name")?.Value),
            IssueDate = ParseDate(Child(hdr, "issueDate")?.Value),
            Series = Child(hdr, "series")?.Value.Trim() ?? "",
            Aa = Child(hdr, "aa")?.Value.Trim() ?? "",
            InvoiceType = Child(hdr, "invoiceType")?.Value.Trim() ?? "",
            TotalNet = Dec(Child(sum, "totalNetValue")?.Value),
            TotalVat = Dec(Child(sum, "totalVatAmount")?.Value),
            TotalWithheld = Dec(Child(sum, "totalWithheldAmount")?.Value),
            TotalDeductions = Dec(Child(sum, "totalDeductionsAmount")?.Value),
            TotalGross = Dec(Child(sum, "totalGrossValue")?.Value),
        };
    }

    /// <summary>
    /// Matches on local name only, so namespace prefixes do not matter. A null parent gives null,
    /// so missing sections chain safely.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName)
    {
        if (parent is null)
            return null;
        return parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Parses a decimal tolerantly (the API uses "." and may send odd spacing); "" and junk -> 0.</summary>
    internal static decimal Dec(string? s) =>
        decimal.TryParse((s ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : 0m;

    /// <summary>yyyy-MM-dd (sometimes with a time part). Returns null when unparseable.</summary>
    internal static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        string v = s.Trim();
        string[] formats = { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssK", "dd/MM/yyyy" };
        // Only the date part is returned, as written: an offset is not converted to local time.
        if (DateTimeOffset.TryParseExact(v, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset o))
            return o.Date;
        // Fall back to the first 10 chars.
        if (v.Length >= 10 && DateTime.TryParseExact(v[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime d))
            return d.Date;
        // Fractional seconds or other trailing text still yield a date through the 10-character
        // fallback above.
        return null;
    }
}
