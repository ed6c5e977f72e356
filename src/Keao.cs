/*
 * Scrapes a debt platform's pages, reached through single sign-on, into the Keao* models. It
 * parses Greek-formatted numbers and dates and finds HTML nodes with HtmlAgilityPack. It splits
 * JSF/PrimeFaces partial responses and reads menus, summaries and row counts. The *Row methods map
 * table rows to model objects by column position. ApplyRules then cross-fills values inside one
 * KeaoAgency, so its Charges, Current, Settlements and DueInstallments (with their Details) must
 * be filled first. InstallmentStatus turns a settlement and one installment into a status label.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace MyDataDocs.Core;

/// <summary>
/// e-Παράβολο Ασφαλισμένου (KEAO) — πλατφόρμα οφειλών του ΙΚΑ.
/// GSIS SSO (ίδιο με e-Υπηρεσίες) → landing page → σύνδεση KEAO → JSF (PrimeFaces) τμήματα.
/// </summary>
public static class Keao
{
    /// <summary>
    /// The trailing slash matters: Resolve and KeaoLink append hrefs to Host after trimming their
    /// leading slashes.
    /// </summary>
    public const string Host = "https://services.e-efka.gov.gr/";
    public const string Index = Host + "ssp.commonservices.home/views/secure/index.xhtml";
    public const string GsisLogin = "https://oauth2.gsis.gr/oauth2server/j_spring_security_check";
    public const string GsisAuthorize = "https://oauth2.gsis.gr/oauth2server/oauth/authorize";

    /// <summary>
    /// KeaoLink compares this against the cleaned text of each link's last span, exactly and
    /// case-sensitively.
    /// </summary>
    public const string KeaoLinkText = "Ηλεκτρονική Πλατφόρμα Οφειλετών - KEAO";

    public const string MsgNoAmka =
        "Δεν υπάρχεί αποθηκευμένος Α.Μ.Κ.Α. στα Στοιχεία του Υπόχρεου. Παρακαλούμε ενημερώστε τα στοιχεία του και επαναλάβετε τη διαδικασία";
    public const string MsgLogin = "Λάθος στοιχεία σύνδεσης";

    /// <summary>
    /// Adds the failed step in parentheses after MsgErr, e.g. Err("menu") gives MsgErr + " (menu)".
    /// </summary>
    public static string Err(string step) => $"{MsgErr} ({step})";
    public const string MsgErr =
        "Αντιμετωπίστηκε πρόβλημα κατά την άντληση των δεδομένων. Ελέγξτε το λογαριασμό σας από το μενού e-Υπηρεσίες → Ι.Κ.Α. → Ηλεκτρονική Καρτέλα Οφειλέτη κι επαναλάβετε την διαδικασία.";

    /// <summary>
    /// Gives Format the Greek separators, so 4105.73m prints as "4.105,73".
    /// </summary>
    static readonly CultureInfo El = CultureInfo.GetCultureInfo("el-GR");

    // ---------- αριθμοί: ελληνική καταχώρηση "4.105,73 €" → 4105.73 ----------

    public static decimal Num(string s) => Math.Round(AadeDebts.ParseNumber(s), 2, MidpointRounding.AwayFromZero);

    /// <summary>Μορφή εμφάνισης ("4.105,73").</summary>
    public static string Format(decimal d) => d.ToString("#,##0.00", El);

    /// <summary>
    /// Input is trimmed, null is treated as empty, and the layout must be exactly
    /// day/month/four-digit year. Any other layout yields null instead of throwing.
    /// </summary>
    public static DateTime? ParseDate(string? s)
    {
        return DateTime.TryParseExact(
            (s ?? "").Trim(), "dd/MM/yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d)
            ? d
            : null;
    }

    // ---------- HTML/XML βοηθητικές ----------

    public static HtmlDocument Doc(string html)
    {
        var d = new HtmlDocument();
        // A null html loads as an empty document, so callers always get a document.
        d.LoadHtml(html ?? "");
        return d;
    }

    /// <summary>
    /// Scans every descendant and returns the first node whose id matches exactly, or null.
    /// </summary>
    public static HtmlNode? ById(HtmlDocument d, string id) =>
        d.DocumentNode.Descendants().FirstOrDefault(n =>
            n.GetAttributeValue("id", null) == id);

    /// <summary>Κείμενο κελιού, αφαιρώντας τα ετικέτες-επικεφαλίδες (class ui-column-title).</summary>
    public static string CellText(HtmlNode td)
    {
        // Works on a deep clone, so removing the title spans leaves the caller's tree untouched.
        var c = td.CloneNode(true);
        // ToList takes a snapshot before removal, because removing nodes while enumerating
        // Descendants would change the sequence being walked.
        foreach (var s in c.Descendants("span")
            .Where(s => s.GetAttributeValue("class", "").Contains("ui-column-title")).ToList())
            s.Remove();
        return AadeDebts.Clean(c.InnerText);
    }

    /// <summary>Κύρια κείμενα κελιού (αγεγνωστοποίητο περιεχόμενο με <br> → "α - β").</summary>
    public static string CellJoined(HtmlNode td)
    {
        var c = td.CloneNode(true);
        foreach (var s in c.Descendants("span")
            .Where(s => s.GetAttributeValue("class", "").Contains("ui-column-title")).ToList())
            s.Remove();
        // Each text node is cleaned on its own and empty ones are dropped. A cell with "a<br>b"
        // therefore yields "a - b" instead of "ab".
        var parts = c.DescendantsAndSelf().Where(n => n.NodeType == HtmlNodeType.Text)
            .Select(n => AadeDebts.Clean(n.InnerText)).Where(t => t.Length > 0).ToList();
        return string.Join(" - ", parts);
    }

    // ---------- JSF (PrimeFaces) ----------

    /// <summary>
    /// Απόκριση partial (ajax) της JSF: update id → περιεχόμενο (από CDATA ή ωμό), extension, redirect.
    /// </summary>
    public static (Dictionary<string, string> Updates, string Extension, string? Redirect) Partial(string xml)
    {
        // A later update with the same id overwrites an earlier one.
        var updates = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(xml ?? "", "<update\\s+id=\"([^\"]+)\"\\s*>(.*?)</update>",
            RegexOptions.Singleline))
        {
            var body = m.Groups[2].Value;
            var cd = Regex.Matches(body, @"<!\[CDATA\[(.*?)\]\]>", RegexOptions.Singleline);
            // Several CDATA sections inside one update are joined in order. An update with no
            // CDATA keeps its raw body.
            updates[WebUtility.HtmlDecode(m.Groups[1].Value)] =
                cd.Count > 0 ? string.Concat(cd.Select(c => c.Groups[1].Value)) : body;
        }

        // Bodies of all extension elements are joined into one string, "" when there are none.
        var ext = string.Concat(Regex.Matches(xml ?? "", "<extension[^>]*>(.*?)</extension>",
            RegexOptions.Singleline).Select(e => e.Groups[1].Value));

        // The redirect URL is HTML-decoded, so "&amp;" in the attribute becomes "&".
        var redir = Regex.Match(xml ?? "", "<redirect\\s+url=\"([^\"]+)\"");
        return (updates, ext, redir.Success ? WebUtility.HtmlDecode(redir.Groups[1].Value) : null);
    }

    /// <summary>
    /// Πλήθος εγγραφών PrimeFaces DataTable από τα κείμενα των αποκρίσεων.
    /// </summary>
    public static int? TotalRecords(string tableId, params string[] texts)
    {
        // First pass: a totalRecords value in any text wins, even over a rowCount in an earlier
        // text.
        foreach (var t in texts)
        {
            // pagination — το totalRecords των paginator options
            var m = Regex.Match(t ?? "", "\"?totalRecords\"?\\s*:\\s*(\\d+)");
            if (m.Success) return int.Parse(m.Groups[1].Value);
        }
        // αλλιώς: "<id>_s" … rowCount:N
        var cw = Regex.Escape(tableId + "_s");
        foreach (var t in texts)
        {
            // Fallback: the lazy match takes the first rowCount within 3000 characters after
            // "<tableId>_s". Nothing is found when the two are further apart.
            var m = Regex.Match(t ?? "", cw + @"[\s\S]{0,3000}?rowCount\s*:\s*(\d+)");
            if (m.Success) return int.Parse(m.Groups[1].Value);
        }
        // Null when neither pattern is found in any text.
        return null;
    }

    /// <summary>Γραμμές δεδομένων (όχι επικεφαλίδων) — πάνω στη rendered σελίδα.</summary>
    public static List<HtmlNode> DataRows(string html, string? tbodyId = null)
    {
        var s = html ?? "";
        // μερικές JSF απαντήσεις περιέχουν μόνο <tr> (δεδομένα ενός tbody) — τύλιξε σε table
        if (!Regex.IsMatch(s, @"<table\b", RegexOptions.IgnoreCase) &&
            Regex.IsMatch(s, @"<tr\b", RegexOptions.IgnoreCase))
            s = "<table><tbody>" + s + "</tbody></table>";
        var d = Doc(s);
        var container = tbodyId == null ? d.DocumentNode : ById(d, tbodyId);
        // An unknown tbodyId gives an empty list, not an exception.
        if (container == null) return new List<HtmlNode>();
        // Keeps only rows that carry data-ri, which drops header rows and rows without it. A
        // numeric data-ri below zero is dropped; a non-numeric one is kept.
        return container.Descendants("tr")
            .Where(tr => tr.GetAttributeValue("data-ri", null) != null
                         && (!int.TryParse(tr.GetAttributeValue("data-ri", null), out var ri) || ri >= 0))
            .ToList();
    }

    /// <summary>
    /// Only direct td/th children count, so cells of nested tables do not shift the column
    /// positions.
    /// </summary>
    public static List<HtmlNode> Cells(HtmlNode tr) =>
        tr.ChildNodes.Where(c => c.Name is "td" or "th").ToList();

    /// <summary>
    /// Takes the first matching input and HTML-decodes its value. Returns "" when the page has
    /// none.
    /// </summary>
    public static string ViewState(string html) =>
        WebUtility.HtmlDecode(Doc(html).DocumentNode.Descendants("input")
            .FirstOrDefault(i => i.GetAttributeValue("name", "") == "jakarta.faces.ViewState")
            ?.GetAttributeValue("value", "") ?? "");

    public static string FormAction(string html, string formId)
    {
        var f = ById(Doc(html), formId);
        // The form's action is decoded and then made absolute. A missing form gives "".
        return f == null ? "" : Resolve(WebUtility.HtmlDecode(f.GetAttributeValue("action", "")));
    }

    public static string Resolve(string href)
    {
        if (string.IsNullOrEmpty(href)) return "";
        // Only absolute http/https URLs are kept as-is. A path that parses as an absolute URI with
        // another scheme falls through with the relative ones. For example, "/a/b" becomes Host +
        // "a/b".
        if (Uri.TryCreate(href, UriKind.Absolute, out var u) && u.Scheme.StartsWith("http")) return u.ToString();
        return Host + href.TrimStart('/');
    }

    // ---------- Landing page / μενού / KEAO ----------

    public static string? KeaoLink(string html)
    {
        var nav = ById(Doc(html), "landingNavigation");
        if (nav == null) return null;
        string? href = null;
        // The loop does not stop at a hit, so the last matching link wins. No match, or no
        // navigation element, gives null.
        foreach (var a in nav.Descendants("a"))
        {
            var span = a.Descendants("span").LastOrDefault();
            if (span != null && AadeDebts.Clean(span.InnerText) == KeaoLinkText)
                href = Host + WebUtility.HtmlDecode(a.GetAttributeValue("href", "")).TrimStart('/');
        }
        return href;
    }

    public sealed record MenuItem(string Text, string Source, bool Enabled);

    public static List<MenuItem> Menu(string html)
    {
        var items = new List<MenuItem>();
        foreach (var a in Doc(html).DocumentNode.Descendants("a")
            .Where(a => a.GetAttributeValue("role", "") == "menuitem"))
        {
            // The menu source id is the s:"…" argument of the PrimeFaces.ab call in onclick.
            // Without it, the item gets an empty Source and is disabled.
            var m = Regex.Match(WebUtility.HtmlDecode(a.GetAttributeValue("onclick", "")), "PrimeFaces\\.ab\\(\\{s:\"([^\"]+)\",");
            // The disabled class may sit on the anchor or on its parent element.
            var disabled = a.GetAttributeValue("class", "").Contains("ui-state-disabled")
                           || a.ParentNode?.GetAttributeValue("class", "").Contains("ui-state-disabled") == true;
            items.Add(new MenuItem(AadeDebts.Clean(a.InnerText), m.Success ? m.Groups[1].Value : "",
                Enabled: !disabled && m.Success));
        }
        return items;
    }

    /// <summary>
    /// Takes the first enabled item whose text contains the given text, ignoring case under the
    /// current culture.
    /// </summary>
    public static MenuItem? FindMenu(List<MenuItem> menu, string text) =>
        menu.FirstOrDefault(m => m.Enabled && m.Text.Contains(text, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>Ετικέτα → αριθμός από το panel "Αποδεικτικό Προβολής Οφειλών".</summary>
    public static Dictionary<string, decimal> Summary(string html, IEnumerable<string> labels)
    {
        // Labels must equal the cleaned cell text exactly, trailing colon included, as in
        // ChargeLabels/CreditLabels.
        var want = labels.ToHashSet();
        var d = Doc(html);
        var res = new Dictionary<string, decimal>();
        // The class attribute must equal this string exactly once trimmed. Cells with other or
        // reordered classes are skipped.
        foreach (var cell in d.DocumentNode.Descendants("div")
            .Where(div => div.GetAttributeValue("class", "").Trim() == "ui-panelgrid-cell ui-g-12 ui-md-3"))
        {
            var lab = AadeDebts.Clean(cell.InnerText);
            // The first occurrence of a label wins, and later duplicates are ignored.
            if (!want.Contains(lab) || res.ContainsKey(lab)) continue;
            // The value is the next element sibling; whitespace text nodes in between are skipped.
            // With no such sibling, the label is left out of the result.
            var n = cell.NextSibling;
            while (n != null && n.NodeType != HtmlNodeType.Element) n = n.NextSibling;
            if (n != null) res[lab] = Num(n.InnerText);
        }
        return res;
    }

    public static string HeaderValue(string html, string startsWith)
    {
        foreach (var row in Doc(html).DocumentNode.Descendants("div")
            .Where(d => d.GetAttributeValue("class", "").Split(' ').Contains("ui-grid-row")))
        {
            // Takes the first grid row, in document order, whose cleaned text starts with the
            // prefix, and returns the text of its last descendant div. Returns "" if none match.
            if (AadeDebts.Clean(row.InnerText).StartsWith(startsWith, StringComparison.Ordinal))
            {
                var v = row.Descendants("div").LastOrDefault();
                return v == null ? "" : AadeDebts.Clean(v.InnerText);
            }
        }
        return "";
    }

    /// <summary>"Ταυτότητα Οφειλέτη: …  Συνολικό Ποσό Οφειλών COVID …" → "…"</summary>
    public static string CovidCode(string html)
    {
        // Captures the first whitespace-free token between the two phrases in the cleaned page
        // text, "" when the phrases are absent.
        var m = Regex.Match(AadeDebts.Clean(Doc(html).DocumentNode.InnerText),
            @"Ταυτότητα Οφειλέτη:\s*(\S+)\s*Συνολικό Ποσό Οφειλών COVID");
        return m.Success ? m.Groups[1].Value : "";
    }

    // =================================================================
    // Τμήματα — "χτισμένα" που αποτυπώνουν το απόκρυφο του KEAO.pdf
    // =================================================================

    /// <summary>
    /// "[Ληξιπρόθεσμο - ]ΙΚΑ - ΕΤΑΑ - ΟΑΕΕ - ΟΑΕΕ" → "ΙΚΑ - ΕΤΑΑ - ΟΑΕΕ".
    /// </summary>
    public static string CleanAgency(string? s)
    {
        // After removing the prefix, "A - A" collapses to "A". Three or more parts lose their
        // repeats. Any other shape, such as one part or two different parts, comes back as the
        // trimmed text.
        var t = (s ?? "").Replace("Ληξιπρόθεσμο - ", "").Trim();
        var parts = t.Split('-').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        if (parts.Count == 2 && parts[0] == parts[1]) return parts[0];
        return parts.Count >= 3 ? string.Join(" - ", parts.Distinct()) : t;
    }

    /// <summary>
    /// Removes whitespace and hyphens, so "12 - 34" and "12-34" count as the same decision.
    /// </summary>
    static string NormDecision(string? s) => Regex.Replace(s ?? "", @"[\s\-]", "");

    /// <summary>
    /// Εφαρμόζει τα σπάνια απόκρυφα πεδία του KEAO.pdf:
    /// Εφάπαξ/Κυρίως Οφειλή (από τα τρέχοντα αγεγνωστοποίητα) και Αρχικό/Τόκοι δόσης (από τον ΣΑ).
    /// </summary>
    public static void ApplyRules(KeaoAgency a)
    {
        // "Εφάπαξ/Κυρίως Οφειλή": Κύριο ίσο με το Υπόλοιπο της χρέωσης και Οφειλή με ίδια κατάληξη
        foreach (var ch in a.Charges)
        {
            // A current debt matches when its document, with slashes removed, ends with the
            // charge's document and its Main equals the charge's Balance exactly. For example,
            // "1/234" becomes "1234", which ends with "234". Empty charge documents never match.
            // No match sets ExtraFromCurrent to 0.
            var cu = a.Current.FirstOrDefault(c => c.Document.Replace("/", "").EndsWith(ch.Document, StringComparison.Ordinal)
                                                   && ch.Document.Length > 0 && c.Main == ch.Balance);
            ch.ExtraFromCurrent = cu?.Extra ?? 0m;
        }

        // Κύριο Οφειλόμενο & Τόκοι ανά δόση (ανάλυση της "Επερχόμενης Δόσης" με ίδια απόφαση και λήξη)
        foreach (var s in a.Settlements)
        {
            foreach (var inst in s.Installments)
            {
                // Detail rows from due installments with the same normalized decision are
                // searched. The match needs the same No and Due strings and a balance within half
                // a cent.
                var d = a.DueInstallments.Where(d => NormDecision(d.Decision) == NormDecision(s.Decision))
                    .SelectMany(d => d.Details)
                    .FirstOrDefault(d => d.No == inst.No && d.Due == inst.Due && Math.Abs(d.Balance - inst.Balance) <= 0.005m);
                if (d != null)
                {
                    inst.Paid = d.Paid;                    // Κύριο Οφειλόμενο = "Καταβλ."
                    // Balance is recomputed and floored at zero. For example, Amount 100 with 30
                    // paid gives 70.
                    inst.Balance = Math.Max(inst.Amount - d.Paid, 0m);
                    inst.Surcharge = d.Surcharge;
                }
            }
        }
    }

    public static string InstallmentStatus(KeaoSettlement s, KeaoInstallment i, DateTime fetched)
    {
        // An inactive settlement shows its own status text for every installment.
        if (!s.IsActive) return s.Status;
        var due = ParseDate(i.Due);
        // A non-zero balance due today or later is pending, and after the due date it is overdue.
        // A zero balance or an unreadable due date falls through to paid.
        if (i.Balance != 0 && due != null && fetched.Date <= due.Value) return "Εκκρεμεί";
        if (i.Balance != 0 && due != null && fetched.Date > due.Value) return "Εκπρόθεσμο";
        return "Πληρώθηκε";
    }

    // ---------- Στήλες (τιμές πεδίων φορμάτ) ----------

    public static readonly string[] ChargeLabels =
    {
        "Χρέωση:", "Πίστωση:", "Διαγραφή:", "Έκπτωση Προσθέτων Τελών:",
        "Υπόλοιπο:", "Καταβληθέντα Πρόσθετα Τέλη:", "Έκπτωση:"
    };

    /// <summary>
    /// These strings, like ChargeLabels, match Summary cells exactly, trailing colon included.
    /// </summary>
    public static readonly string[] CreditLabels =
        { "Συνολικό Ποσό:", "Πρόσθετα Τέλη:", "Κύρια Εισφορά:", "Προσαυξήσεις:" };

    public static KeaoCharge ChargeRow(HtmlNode tr)
    {
        // Columns are read by position. Missing trailing cells read as "" or 0, so short rows do
        // not throw.
        var td = Cells(tr);
        string T(int i) => i < td.Count ? CellText(td[i]) : "";
        decimal V(int i) => i < td.Count ? Num(CellText(td[i])) : 0m;
        // The branch, document and certification columns use CellJoined, which keeps multi-line
        // contents as "a - b".
        return new KeaoCharge
        {
            Branch = td.Count > 0 ? CellJoined(td[0]) : "",
            Date = T(1),
            Document = td.Count > 2 ? CellJoined(td[2]) : "",
            Certification = td.Count > 3 ? CellJoined(td[3]) : "",
            Charge = V(4), Balance = V(5), Credit = V(6), Discount = V(7), WriteOff = V(8), Extra = V(9), ExtraDiscount = V(10)
        };
    }

    public static KeaoCredit CreditRow(HtmlNode tr)
    {
        var td = Cells(tr);
        string T(int i) => i < td.Count ? CellText(td[i]) : "";
        decimal V(int i) => i < td.Count ? Num(CellText(td[i])) : 0m;
        // Columns in order: branch, date, document, move code, then the four amounts.
        return new KeaoCredit { Branch = T(0), Date = T(1), Document = T(2), MoveCode = T(3),
            Total = V(4), Main = V(5), Extra = V(6), Surcharges = V(7) };
    }

    public static KeaoSettlement SettlementRow(HtmlNode tr)
    {
        var td = Cells(tr);
        string T(int i) => i < td.Count ? CellText(td[i]) : "";
        decimal V(int i) => i < td.Count ? Num(CellText(td[i])) : 0m;
        return new KeaoSettlement
        {
            Branch = T(0), Decision = td.Count > 1 ? CellJoined(td[1]) : "",
            Main = V(2), Extra = V(3), Interest = V(4), Total = V(5),
            Type = T(6), PayMethod = T(7), Status = T(8)
        };
    }

    public static KeaoInstallment InstallmentRow(HtmlNode tr)
    {
        var td = Cells(tr);
        string T(int i) => i < td.Count ? CellText(td[i]) : "";
        decimal V(int i) => i < td.Count ? Num(CellText(td[i])) : 0m;
        var inst = new KeaoInstallment
        {
            No = T(0), Due = T(1),
            Amount = V(2), Paid = V(3), Balance = V(4), Surcharge = V(5)
        };
        // When the balance reads as 0 but Amount and Paid differ, it is rebuilt. For example, 120
        // with 40 paid gives 80, floored at zero.
        if (inst.Balance == 0 && inst.Amount != inst.Paid) inst.Balance = Math.Max(inst.Amount - inst.Paid, 0m);
        return inst;
    }

    public static KeaoDueInstallment DueRow(HtmlNode tr)
    {
        var td = Cells(tr);
        string T(int i) => i < td.Count ? CellText(td[i]) : "";
        // Details is left empty here, and ApplyRules finds matches only once Details has been
        // filled.
        return new KeaoDueInstallment
        {
            Branch = T(0), Decision = td.Count > 1 ? CellJoined(td[1]) : "",
            Type = T(2), Amount = td.Count > 3 ? Num(CellText(td[3])) : 0m
        };
    }

    public static KeaoCurrentDebt CurrentRow(HtmlNode tr)
    {
        var td = Cells(tr);
        string T(int i) => i < td.Count ? CellText(td[i]) : "";
        decimal V(int i) => i < td.Count ? Num(CellText(td[i])) : 0m;
        // ApplyRules compares Main exactly against a charge's Balance, and Balance on the agency
        // adds up each Extra.
        return new KeaoCurrentDebt
        {
            Date = T(0), Document = T(1), Main = V(2), Extra = V(3), Total = V(4)
        };
    }
}
