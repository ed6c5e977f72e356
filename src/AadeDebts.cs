/*
 * Reads saved TAXIS debt pages (one outside and one inside an instalment arrangement) with
 * HtmlAgilityPack and turns them into a DebtsResult. ParseSaved calls ParsePage for each non-empty
 * page. ParsePage checks the payment form and the taxpayer AFM, reads the labelled summary
 * amounts, then walks the debt table row by row, pairing each DebtItem with the arguments of its
 * payment button. PaymentCodeUrl later maps those arguments onto the payment form's field names by
 * position, and MarkNew compares item keys against an earlier result.
 */
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MyDataDocs.Core;

/// <summary>
/// Ανάγνωση των σελίδων δηλωμένων οφειλών/ρυθμίσεων του TAXIS (εκτός και
/// εντός ρύθμισης), π.χ. από αποθηκευμένη σελίδα της καρτέλας.
/// </summary>
public static class AadeDebts
{
    /// <summary>
    /// Base is the prefix PaymentCodeUrl puts before the page path, either taken from the button
    /// arguments or fixed for arranged debts.
    /// </summary>
    public const string Base = "https://www1.aade.gr/taxisnet/info/protected/";
    public const string UrlUnregulated = Base + "displayDebtInfoAndPay.htm";
    public const string UrlRegulated = Base + "displayArrangementInfoAndPay.htm";
    public const string Home = "https://www1.aade.gr/taxisnet/mytaxisnet/protected/home.htm";
    public const string ComRegistry = "https://www1.aade.gr/saadeapps3/comregistry/";
    /// <summary>
    /// ParsePage starts its exception message with MsgNoForm when the payment form is absent.
    /// </summary>
    public const string MsgNoForm = "Αδυναμία σύνδεσης με την Γ.Γ.Π.Σ. Παρακαλούμε ξανά δοκιμάστε αργότερα.";
    public const string MsgLogin = "Η άντληση σταμάτησε στην διαδικασία σύνδεσης. Ελέγξτε την ορθότητα των στοιχείων σύνδεσης TAXIS.";

    /// <summary>(στήλη που αναζητείται, ετικέτα προβολής, ετικέτες που γράφει το TAXIS).</summary>
    public static readonly (string Key, string Symbol, string[] Labels)[] SummaryKeys =
    {
        ("unreg_pending", "Μη Ληξιπρόθεσμο Υπόλοιπο Οφειλών", new[] { "Μη Ληξιπρόθεσμο Υπόλοιπο Οφειλών" }),
        ("unreg_overdue", "Ληξιπρόθεσμο Υπόλοιπο Οφειλών", new[] { "Ληξιπρόθεσμο Υπόλοιπο Οφειλών" }),
        ("unreg_surcharges", "Προσαυξήσεις, Τόκοι, Τέλη", new[] { "Προσαυξήσεις,Τόκοι,τέλη", "Προσαυξήσεις, Τόκοι, Τέλη" }),
        ("unreg_total", "Συνολικό Ποσό Οφειλών εκτός ρύθμισης", new[] { "Συνολικό Ποσό Οφειλών εκτός ρύθμισης" }),
        ("reg_basic", "Συνολικό Ρυθμιζόμενο Ποσό Βασικής Οφειλής", new[] { "Συνολικό Ρυθμιζόμενο Ποσό Βασικής Οφειλής" }),
        ("reg_surcharges", "Ρυθμιζόμενες Προσαυξήσεις, Τόκοι, Τέλη", new[] { "Ρυθμιζόμενες Προσαυξήσεις,Τόκοι,Τέλη" }),
        ("reg_total_regulated", "Συνολικό Ρυθμιζόμενο Ποσό", new[] { "Συνολικό Ρυθμιζόμενο Ποσό" }),
        ("reg_total", "Συνολικό Ποσό Οφειλής", new[] { "Συνολικό Ποσό Οφειλής" }),
    };

    /// <summary>
    /// Key is the header text of the column holding the payment button; ParsePage replaces the
    /// header that follows After with Rename.
    /// </summary>
    internal sealed record PageCfg(string Key, string After, string Rename, string[] ToLabels);

    /// <summary>
    /// ParsePage picks Unreg when the regulated flag is false and Reg when it is true.
    /// </summary>
    internal static readonly PageCfg Unreg =
        new("Έκδοση Ταυτότητας Οφειλής", "Ληξιπρόθεσμο Υπόλοιπο", "Προσαυξήσεις, Τόκοι, Τέλη",
            new[] { "Ταυτότητα Οφειλής", "Ταυτότητα πληρωμής" });

    internal static readonly PageCfg Reg =
        new("Έκδοση ΤΡΟ", "Ρυθμιζόμενο Ποσό Βασικής Οφειλής", "Ρυθμιζόμενες Προσαυξήσεις, Τόκοι, Τέλη",
            new[] { "Ταυτότητα Ρυθμισμένης Οφειλής" });

    /// <summary>
    /// Strips double quotes, optionally right-pads to pad characters, then turns every space into
    /// '+'. Padding therefore comes out as '+' too: QueryValue("AB", 5) gives "AB+++".
    /// </summary>
    internal static string QueryValue(string v, int pad = 0) =>
        (pad > 0 ? v.Replace("\"", "").PadRight(pad) : v.Replace("\"", "")).Replace(" ", "+");

    /// <summary>
    /// Holds the result of parsing one page before Add merges it into a DebtsResult.
    /// </summary>
    internal sealed class Page
    {
        public string? Afm;
        public Dictionary<string, decimal> Summary = new();
        /// <summary>
        /// Each debt is paired with its payment-button arguments, which are null when the cell has
        /// no matching button call.
        /// </summary>
        public List<(DebtItem Item, List<string> PaymentArgs)> Debts = new();
        /// <summary>
        /// Form input names in document order; PaymentCodeUrl relies on this order to line them up
        /// with the arguments.
        /// </summary>
        public List<string> Fields = new();
        public List<string> Warnings = new();
    }

    /// <summary>Ελληνικό καθαρό string του κόμβου: οντότητες → χαρακτήρες,
    /// `&amp;nbsp;`/non-breaking space → κανονικού κενό, ένα κενό ανά τόπο
    /// (πιάνει "Ταυτότητα                     Οφειλής" σε πολλαπλά spans).</summary>
    public static string Clean(string? s) =>
        Regex.Replace(HtmlEntity.DeEntitize(s ?? "").Replace('\u00A0', ' '), @"\s+", " ").Trim();

    /// <summary>
    /// The el-GR culture uses '.' for thousands and ',' for decimals, so ParseNumber("-12,50")
    /// gives -12.50 and Fmt(1234.5) gives "1.234,50 €".
    /// </summary>
    private static readonly CultureInfo El = CultureInfo.GetCultureInfo("el-GR");

    /// <summary>Ποσό TAXIS: "864,00 €" / "1.234,56 €" → 864.00.</summary>
    public static decimal ParseNumber(string? s) =>
        decimal.TryParse(
            (s ?? "").Replace("&euro;", "").Replace("€", "").Replace('\u00A0', ' ').Trim().Replace(" ", ""),
            NumberStyles.Number, El, out var v)
            ? v : 0m;

    /// <summary>
    /// Always two decimals with the euro sign after a space, mirroring the format ParseNumber
    /// accepts.
    /// </summary>
    public static string Fmt(decimal d) => d.ToString("#,##0.00", El) + " €";

    private static string Text(HtmlNode n) => Clean(n.InnerText);
    /// <summary>
    /// Only element children are kept, so whitespace text nodes do not shift the cell indexes that
    /// are matched against headers.
    /// </summary>
    private static IEnumerable<HtmlNode> Elements(HtmlNode n) =>
        n.ChildNodes.Where(c => c.NodeType == HtmlNodeType.Element);

    /// <summary>
    /// Returns the cell next to n: the sibling two steps on when the step between is a text node
    /// (whitespace between cells), otherwise the first element sibling, or null at the end of the
    /// row.
    /// </summary>
    private static HtmlNode? NextElement(HtmlNode n)
    {
        // Σύντομο-επόμενο στοιχείο = η παρακείμενη <td> κελιού·
        var tdNext = n.NextSibling?.NextSibling;
        if (tdNext?.NodeType == HtmlNodeType.Element && tdNext.Name is "td" or "th"
            && n.NextSibling!.NodeType == HtmlNodeType.Text)
            return tdNext;
        // αλλιώς το πρώτο επόμενο στοιχείο.
        for (var s = n.NextSibling; s != null; s = s.NextSibling)
            if (s.NodeType == HtmlNodeType.Element) return s;
        return null;
    }

    /// <summary>
    /// Nearest enclosing table, or null when the node is not inside one.
    /// </summary>
    private static HtmlNode? AncestorTable(HtmlNode n)
    {
        for (var p = n.ParentNode; p != null; p = p.ParentNode)
            if (p.Name == "table") return p;
        return null;
    }

    /// <summary>
    /// Returns the whole trimmed attribute, so exact comparisons against it fail for elements that
    /// carry more than one class.
    /// </summary>
    private static string ClassAttr(HtmlNode n) => (n.GetAttributeValue("class", "") ?? "").Trim();
    /// <summary>
    /// Splits on spaces so an element with several classes still matches any one of them.
    /// </summary>
    private static bool HasClass(HtmlNode n, string c) => ClassAttr(n).Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(c);

    // --- ανάγνωση σελίδας ----------------------------------------------------

    /// <summary>Κελιά με class «wintxtB10nowrap» (ετικέτες περιλήψεων, όλων των
    /// πινάκων): ετικέτα → ποσό του επόμενου κελιού.</summary>
    public static Dictionary<string, decimal> ReadSummary(HtmlDocument doc)
    {
        // A key is absent from the result when its label never appears; a label with no following
        // cell maps to 0.
        var found = new Dictionary<string, decimal>();
        foreach (var td in doc.DocumentNode.Descendants("td").Where(t => HasClass(t, "wintxtB10nowrap")))
        {
            var label = Text(td);
            foreach (var cfg in SummaryKeys)
            {
                // The first table that carries a label wins, and later repeats of the same label
                // are ignored.
                if (found.ContainsKey(cfg.Key)) continue;
                // Both sides are cleaned and then compared exactly, so each spacing or case
                // variant the site uses needs its own entry in Labels.
                if (cfg.Labels.Any(m => Clean(m) == label))
                {
                    var sib = NextElement(td);
                    found[cfg.Key] = sib == null ? 0m : ParseNumber(Text(sib));
                }
            }
        }
        return found;
    }

    /// <summary>ΑΦΜ υπόχρεου: το κελί μετά την ετικέτα «ΑΦΜ» (μόνο ψηφία).</summary>
    public static string? ReadPageAfm(HtmlDocument doc)
    {
        foreach (var td in doc.DocumentNode.Descendants("td"))
        {
            var t = Text(td);
            // Four spellings of the label are accepted, with or without dots and colon.
            if (t != "ΑΦΜ" && t != "Α.Φ.Μ." && t != "ΑΦΜ:" && t != "Α.Φ.Μ.:") continue;
            var sib = NextElement(td);
            var digits = sib == null ? "" : Regex.Replace(Text(sib), @"\D", "");
            // A label whose next cell has no digits is skipped and the search moves on to the next
            // label.
            if (digits.Length > 0) return digits;
        }
        return null;
    }

    /// <summary>Ονόματα των πεδίων της φόρμας name.</summary>
    public static List<string>? FormFields(HtmlDocument doc, string name = "displayPaymentCodeForm")
    {
        // The form is matched by either its name or its id.
        var f = doc.DocumentNode.Descendants("form")
            .FirstOrDefault(f => f.GetAttributeValue("name", "") == name || f.GetAttributeValue("id", "") == name);
        // Null means the form is missing, which ParsePage treats as fatal; an empty list only
        // means the form has no named inputs.
        return f == null
            ? null
            : f.Descendants("input").Select(i => i.GetAttributeValue("name", "")).Where(n => n.Length > 0).ToList();
    }

    /// <summary>Πίνακες δόσεων "installmentInfo_i": επικεφαλίδες από τον πρώτο,
    /// μία γραμμή ανά δόση με τα κελιά τους.</summary>
    private static List<Dictionary<string, string>> Installments(HtmlDocument doc, int n)
    {
        // Headers always come from installmentInfo_0 and are reused for every n; if either table
        // is missing, the result is an empty list.
        var table = doc.GetElementbyId("installmentInfo_0");
        var info = doc.GetElementbyId($"installmentInfo_{n}");
        if (table == null || info == null) return new List<Dictionary<string, string>>();
        // Uses the row with class tblHeader, falling back to the first row.
        var header = table.Descendants("tr").FirstOrDefault(t => HasClass(t, "tblHeader"))
            ?? table.Descendants("tr").FirstOrDefault();
        var headers = header == null
            ? new List<string>()
            : Elements(header).Where(c => c.Name is "td" or "th").Select(Text).ToList();
        var rows = new List<Dictionary<string, string>>();
        // The class must be exactly tblRow1 or tblRow2, not merely contain it.
        foreach (var tr in info.Descendants("tr").Where(t => ClassAttr(t) is "tblRow1" or "tblRow2"))
        {
            var vals = Elements(tr).Where(c => c.Name == "td").Select(Text).ToList();
            var row = new Dictionary<string, string>();
            for (int k = 0; k < vals.Count; k++)
                row[k < headers.Count && headers[k].Length > 0 ? headers[k] : $"Στήλη {k + 1}"] = vals[k];
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Έκπτωση οφειλής από τον πίνακα «generalInstallmentInfo_» που
    /// αντιστοιχεί στο κουμπί «showTObut_» της γραμμής: ημ/νία ισχύος + ποσό.</summary>
    private static Dictionary<string, string>? Discount(HtmlDocument doc, HtmlNode row)
    {
        var but = row.Descendants().FirstOrDefault(
            x => (x.GetAttributeValue("id", "") ?? "").StartsWith("showTObut_"));
        // The number after the last '_' is the index, e.g. showTObut_3 gives 3.
        if (but == null || !int.TryParse(but.GetAttributeValue("id", "").Split('_').Last(), out var idx)) return null;
        // That index selects an element by document order among all elements whose id starts with
        // generalInstallmentInfo_, so showTObut_3 takes the fourth.
        var infos = doc.DocumentNode.Descendants()
            .Where(x => (x.GetAttributeValue("id", "") ?? "").StartsWith("generalInstallmentInfo_")).ToList();
        if (idx >= infos.Count) return null;
        var dict = new Dictionary<string, string>();
        foreach (var td in infos[idx].Descendants("td"))
        {
            var t = Text(td);
            if (t is "Ημ/νία ισχύος έκπτωσης" or "Ποσό έκπτωσης")
                dict[t] = NextElement(td) is { } s ? Text(s) : "";
        }
        // Null when neither discount label is found.
        return dict.Count > 0 ? dict : null;
    }

    // --- παράμετροι «Πληρωμή» (doDisplayPaymentCode) -------------------------

    /// <summary>('a','b',...,'c') → [a, b, …, c] (στοιχεία σε απλά εισαγωγικά).</summary>
    public static List<string>? PaymentCodeArgs(HtmlNode? cell)
    {
        // Only the first button in the cell is read; a missing cell or button gives an empty
        // string, and therefore null.
        var onclick = cell?.Descendants("button").FirstOrDefault()?.GetAttributeValue("onclick", "") ?? "";
        // The greedy group runs to the last ')', and quotes are trimmed from each comma-separated
        // piece, e.g. doDisplayPaymentCode('a', 'b') gives [a, b].
        var m = Regex.Match(HtmlEntity.DeEntitize(onclick),
            @"doDisplayPaymentCode\s*\((.*)\)", RegexOptions.Singleline);
        return m.Success
            ? m.Groups[1].Value.Split(',').Select(a => a.Trim().Trim('\'', '"').Trim()).ToList()
            : null;
    }

    /// <summary>URL κωδικού πληρωμής από τα args του JS και τα πεδία της
    /// φόρμας.</summary>
    public static string? PaymentCodeUrl(IReadOnlyList<string>? args, IReadOnlyList<string>? fields, bool regulated)
    {
        // Returns null whenever the argument count does not fit the form, instead of building a
        // partial URL.
        if (args == null || fields == null) return null;
        List<string> parts;
        if (!regulated)
        {
            // Unregulated calls carry two leading arguments: args[1] is the page path and args[0]
            // is not used. Fields 0 to 8 take args 2 to 10, and field 6 is padded to five
            // characters.
            if (args.Count != fields.Count + 2 || fields.Count < 9) return null;
            parts = new List<string> { fields[0] + "=" + QueryValue(args[2]) };
            for (int i = 1; i <= 8; i++)
                parts.Add(fields[i] + "=" + QueryValue(args[i + 2], i == 6 ? 5 : 0));
            return Base + args[1] + "?" + string.Join("&", parts);
        }
        // Regulated calls carry one leading argument, and fields 0 to 4 take args 1 to 5 on a
        // fixed page.
        if (args.Count != fields.Count + 1 || fields.Count < 5) return null;
        parts = new List<string> { fields[0] + "=" + QueryValue(args[1]) };
        for (int i = 1; i <= 4; i++) parts.Add(fields[i] + "=" + QueryValue(args[i + 1]));
        return Base + "displayArrangementCode.htm?" + string.Join("&", parts);
    }

    /// <summary>Κωδικός πληρωμής από το HTML αυτό: ετικέτα (γραμμή form1)
    /// "Κωδικός πληρωμής/Ταυτότητα πληρωμής" → το <td align="left"> της ίδιας γραμμής.</summary>
    public static string ReadPaymentCode(string html, IEnumerable<string> labels)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        // Searches inside form1 when it exists, otherwise the whole document.
        var root = doc.DocumentNode.Descendants("form")
                       .FirstOrDefault(f => f.GetAttributeValue("name", "") == "form1" || f.GetAttributeValue("id", "") == "form1")
                   ?? doc.DocumentNode;
        var targets = labels.ToHashSet();
        foreach (var td in root.Descendants("td").Where(t => HasClass(t, "wintxtB10nowrap") && targets.Contains(Text(t))))
        {
            var tr = td.ParentNode;
            while (tr != null && tr.Name != "tr") tr = tr.ParentNode;
            // The value cell is a td in the same row with no class attribute and align="left",
            // compared without regard to case.
            var val = tr == null ? null
                : Elements(tr).FirstOrDefault(c => c.Name == "td"
                    && !c.Attributes.Contains("class")
                    && c.GetAttributeValue("align", "").Equals("left", StringComparison.OrdinalIgnoreCase));
            if (val != null) return Text(val);
        }
        // An empty string means no label had a matching value cell.
        return "";
    }

    /// <summary>Τίτλος οφειλής: η τιμή της πρώτης στήλης που περιέχει
    /// Περιγραφή/Αιτία/Είδος/Κατηγορία/Φόρος, αλλιώς η πρώτη μη αριθμητική
    /// τιμή.</summary>
    public static string TitleOf(Dictionary<string, string> cols)
    {
        // Keys are scanned in the dictionary's enumeration order, and the first one containing any
        // of the words decides the title.
        foreach (var (k, v) in cols)
            if (new[] { "Περιγραφή", "Αιτία", "Είδος", "Κατηγορία", "Φόρος" }.Any(k.Contains)) return v;
        // Values made only of digits, dots, commas, spaces, € or '-' (such as "1.234,56 €") are
        // skipped; an empty string is returned if nothing else remains.
        return cols.Values.FirstOrDefault(v => v.Length > 0 && !Regex.IsMatch(v, @"^[\d.,\s€-]+$")) ?? "";
    }

    // --- συνάθροιση ----------------------------------------------------------

    internal static Page ParsePage(string html, bool regulated, string? expectedAfm)
    {
        var cfg = regulated ? Reg : Unreg;
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        // A page without the payment form aborts the whole parse with a DebtsException.
        var fields = FormFields(doc) ?? throw new DebtsException(
            MsgNoForm + $" (λείπει η φόρμα displayPaymentCodeForm από τη σελίδα {(regulated ? "εντός" : "εκτός")} ρύθμισης)");
        var p = new Page { Fields = fields, Afm = ReadPageAfm(doc), Summary = ReadSummary(doc) };

        // έλεγχος ΑΦΜ: να είναι του υπόχρεου που ζητήθηκε·
        var want = Regex.Replace(expectedAfm ?? "", @"\D", "");
        // A mismatch throws only when both AFMs are known and the expected one is not nine zeros.
        if (want.Length > 0 && want != "000000000" && p.Afm != null && p.Afm != want)
            throw new DebtsException(
                $"Ο Α.Φ.Μ. στα στοιχεία του υπόχρεου είναι διαφορετικός από αυτόν της σελίδας (περίμενα {want}, βρήκα {p.Afm}).");
        // This warning is added even when the expected AFM is nine zeros, as long as it has
        // digits.
        if (want.Length > 0 && p.Afm == null)
            p.Warnings.Add("Δεν βρέθηκε ΑΦΜ στη σελίδα για έλεγχο.");

        // γραμμή επικεφαλίδας (class "tblHeader") με κελί cfg.Key;
        var header = doc.DocumentNode.Descendants("tr").FirstOrDefault(
            tr => HasClass(tr, "tblHeader")
                  && Elements(tr).Any(c => c.Name is "td" or "th" && Text(c) == cfg.Key));
        // Without the header row the page returns with no debts, and warns only if some summary
        // amount is non-zero.
        if (header == null)
        {
            // Έχουν βρεθεί ΗΔΗ ποσά περιλήψεων αλλά δεν βρέθηκε ο πίνακας
            // οφειλών: να μην περάσει σαν «τίποτα», για να ψάξει ο χρήστης αιτία.
            if (p.Summary.Values.Any(v => v != 0))
                p.Warnings.Add("Υπάρχουν ποσά αλλά δεν βρέθηκε ο πίνακας οφειλών (περίμενα στήλη «" + cfg.Key + "»).");
            return p;
        }
        var headers = Elements(header).Where(c => c.Name is "td" or "th").Select(Text).ToList();

        // η στήλη που ακολουθεί την cfg.After μετονομάζεται σε cfg.Rename·
        for (int k = 0; k < headers.Count - 1; k++)
            if (headers[k] == cfg.After) headers[k + 1] = cfg.Rename;
        int payIdx = headers.IndexOf(cfg.Key);
        var table = AncestorTable(header)!;
        // Keeps only rows whose nearest table is the header's table, which leaves out rows of
        // nested tables.
        var rows = table.Descendants("tr")
            .Where(tr => ClassAttr(tr) is "tblRow1" or "tblRow2"
                         && ReferenceEquals(AncestorTable(tr), table)).ToList();
        // r counts every kept row, including rows skipped below, and picks installmentInfo_r, so
        // the n-th row gets the n-th instalment table.
        for (int r = 0; r < rows.Count; r++)
        {
            var tds = Elements(rows[r]).Where(c => c.Name == "td").ToList();
            // The payment column is the widest index a debt row must reach.
            if (tds.Count <= payIdx) continue; // banner/πληροφοριακή γραμμή χωρίς τέτοιο κελί
            var cols = new Dictionary<string, string>();
            for (int j = 0; j < tds.Count; j++)
            {
                var h = j < headers.Count && headers[j].Length > 0 ? headers[j] : $"Στήλη {j + 1}";
                // The payment-button column is left out of Columns, and its content goes only into
                // the arguments.
                if (h != cfg.Key) cols[h] = Text(tds[j]);
            }
            var item = new DebtItem
            {
                Regulated = regulated,
                Columns = cols,
                Title = TitleOf(cols),
                Installments = Installments(doc, r),
                Discount = regulated ? null : Discount(doc, rows[r]),
            };
            // The arguments come from the cell under the payment header.
            p.Debts.Add((item, PaymentCodeArgs(tds[payIdx])));
        }
        return p;
    }

    /// <summary>
    /// Summary keys overwrite earlier ones, and ParseSaved adds the regulated page second, so its
    /// values win on shared keys; Afm keeps the first AFM found.
    /// </summary>
    private static void Add(DebtsResult r, Page p, bool regulated)
    {
        foreach (var (k, v) in p.Summary) r.Summary[k] = v;
        (regulated ? r.Regulated : r.Unregulated).AddRange(p.Debts.Select(d => d.Item));
        r.Afm ??= p.Afm;
        r.Warnings.AddRange(p.Warnings);
    }

    /// <summary>Ανάγνωση από αποθηκευμένες σελίδες καρτέλας (εκτός και εντός
    /// ρύθμισης): ΑΦΜ, περιλήψεις και οφειλές.</summary>
    public static DebtsResult ParseSaved(string htmlUnregulated, string htmlRegulated, string? expectedAfm)
    {
        var r = new DebtsResult { Source = "αποθηκευμένη σελίδα" };
        // A null or empty page is skipped, so two empty inputs give an empty result; exceptions
        // from ParsePage stop the whole call.
        if (!string.IsNullOrEmpty(htmlUnregulated))
            Add(r, ParsePage(htmlUnregulated, false, expectedAfm), false);
        if (!string.IsNullOrEmpty(htmlRegulated))
            Add(r, ParsePage(htmlRegulated, true, expectedAfm), true);
        return r;
    }

    /// <summary>Σήμανση «New» για κάθε οφειλή που δεν υπήρχε στην προηγούμενη
    /// ληφθείσα καρτέλα. Επιστρέφει το πλήθος των νέων.</summary>
    public static int MarkNew(DebtsResult current, DebtsResult? previous)
    {
        // With no earlier result, IsNew is left as it is and the count is 0.
        if (previous == null) return 0;
        var known = previous.All.Select(d => d.Key).ToHashSet();
        int n = 0;
        foreach (var d in current.All)
            if (d.IsNew = !known.Contains(d.Key)) n++;
        return n;
    }
}
