/*
 * Bulk-imports clients from an Excel sheet in three stages that the caller runs in order. Read
 * turns each non-blank row into an ImportRow. Validate fills in each row's errors, warnings and
 * chosen action against the existing clients, and Apply writes the rows that WillImport into the
 * client list. Header cells are matched through Norm and the alias table, so spelling variants,
 * accents, case and notes in parentheses don't matter. Validate clears and rebuilds each row's
 * Errors and Warnings on every call, so it can be rerun, for example with a different
 * updateExisting.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;

namespace MyDataDocs.Core;

// Μαζική εισαγωγή πελατών από Excel. Το template έχει στήλες:
// ΑΦΜ | Επωνυμία | myDATA user_id | Subscription Key | TAXIS user | TAXIS pass | ΑΜΕ/ΑΜΚΑ | Email
// Κεφαλίδες ελληνικές ή αγγλικές (βλ. BuildAliases).
public static class ClientImport
{
    /// <summary>
    /// The order must match the Col enum values, because Read names missing columns with
    /// Headers[(int)col].
    /// </summary>
    public static readonly string[] Headers =
        { "ΑΦΜ", "Επωνυμία", "myDATA user_id", "Subscription Key", "TAXIS user", "TAXIS pass", "ΑΜΕ/ΑΜΚΑ", "Email" };

    public const string SheetName = "Πελάτες";
    /// <summary>
    /// Read throws once the count of non-blank rows goes past this, so 2000 rows pass and the
    /// 2001st fails; blank rows don't count.
    /// </summary>
    public const int MaxRows = 2000;

    static readonly Dictionary<string, Col> Aliases = BuildAliases();

    /// <summary>
    /// Keys are stored normalized through Norm, so every lookup must normalize the header too; a
    /// later alias with the same normalized form would overwrite an earlier one.
    /// </summary>
    static Dictionary<string, Col> BuildAliases()
    {
        var d = new Dictionary<string, Col>();
        void add(Col c, params string[] names) { foreach (var n in names) d[Norm(n)] = c; }
        add(Col.Afm, "ΑΦΜ", "Α.Φ.Μ.", "afm", "vat");
        add(Col.Name, "Επωνυμία", "Όνομα", "Πελάτης", "name");
        add(Col.UserId, "myDATA user_id", "myDATA user", "user_id", "aade-user-id", "Όνομα χρήστη myDATA", "myDATA χρήστης");
        add(Col.Key, "Subscription Key", "myDATA key", "κλειδί", "κλειδί myDATA", "ocp-apim-subscription-key");
        add(Col.TaxisUser, "TAXIS user", "TAXISnet user", "TAXIS χρήστης", "TAXISnet – όνομα χρήστη", "taxis username");
        add(Col.TaxisPass, "TAXIS pass", "TAXISnet pass", "TAXIS κωδικός", "TAXISnet – κωδικός", "taxis password");
        add(Col.AmeAmka, "ΑΜΕ/ΑΜΚΑ", "ΑΜΕ/ΑΜΚΑ (προαιρ.)", "ΑΜΕ/ΑΜΚΑ (προαιρετικό)", "ΑΜΚΑ", "ΑΜΕ", "ame", "amka");
        add(Col.Email, "Email", "e-mail", "Email πελάτη", "emails");
        return d;
    }

    /// <summary>
    /// Folds a header or sheet name into a comparison key. It trims and lowercases, drops
    /// everything from the first '(' unless that is the first character, and strips accents through
    /// FormD decomposition. It then keeps only letters and digits and turns final sigma into σ. For
    /// example "ΑΜΕ/ΑΜΚΑ (προαιρ.)" is cut to "αμε/αμκα " and ends as "αμεαμκα", and "Α.Φ.Μ."
    /// becomes "αφμ".
    /// </summary>
    internal static string Norm(string s)
    {
        var t = s.Trim().ToLowerInvariant();
        var p = t.IndexOf('(');
        if (p > 0) t = t[..p];
        var sb = new StringBuilder();
        foreach (var ch in t.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (!char.IsLetterOrDigit(ch)) continue;
            // Lowercasing Σ gives σ while a typed ς stays distinct, so both are unified here;
            // "Πελάτες" and "ΠΕΛΑΤΕΣ" then both become "πελατεσ".
            sb.Append(ch is 'ς' ? 'σ' : ch);
        }
        return sb.ToString();
    }

    // ----------------------------------------------------------------- template

    public static string[] TemplateHeaders(bool includeTaxis = true, bool includeKeao = false) =>
        Headers.Where(h => (includeTaxis || !h.StartsWith("TAXIS")) && (includeKeao || h != "ΑΜΕ/ΑΜΚΑ")).ToArray();

    /// <summary>
    /// Writes the client sheet with only the headers TemplateHeaders keeps, so Read later finds
    /// them by the same names. It then adds an instructions sheet whose lines follow the same two
    /// switches.
    /// </summary>
    public static void CreateTemplate(string path, bool includeTaxis = true, bool includeKeao = false)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(SheetName);
        var heads = TemplateHeaders(includeTaxis, includeKeao);
        for (var i = 0; i < heads.Length; i++)
        {
            var c = ws.Cell(1, i + 1);
            c.Value = heads[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml("#E8EDFD");
            ws.Column(i + 1).Style.NumberFormat.Format = "@"; // κείμενο για να μη χάνονται τα 0
            // Index 1 is always Επωνυμία, since ΑΦΜ and Επωνυμία are never filtered out, so the
            // name column gets the wider width.
            ws.Column(i + 1).Width = i == 1 ? 38 : 22;
        }
        ws.SheetView.FreezeRows(1);
        var instr = wb.Worksheets.Add("Οδηγίες");
        var lines = new List<string>
        {
            "Μαζική εισαγωγή πελατών MyDataDocs",
            "",
            "Μία γραμμή ανά πελάτη στο φύλλο «Πελάτες». Μην αλλάζεις τις κεφαλίδες.",
            "ΑΦΜ και Επωνυμία: υποχρεωτικά. ΑΦΜ με 9 ψηφία.",
            "myDATA user_id + Subscription Key: για έσοδα/έξοδα και PDF (myAADE → myDATA → «Εγγραφή στο myDATA REST API»).",
            "TAXIS user + TAXIS pass: για Μηνιαία Ενημέρωση και Αιτήματα ΑΑΔΕ (κωδικοί TAXISnet του πελάτη).",
            "Χρειάζεται τουλάχιστον το ένα ζεύγος (myDATA ή TAXIS). Για το πλήρες πακέτο: και τα δύο.",
            "Email: προαιρετικό, πολλά με κόμμα.",
            "",
            "ΑΣΦΑΛΕΙΑ: το αρχείο έχει κωδικούς σε απλό κείμενο. Μετά την εισαγωγή σβήσ' το",
            "(η εφαρμογή το κάνει μόνη της αν αφήσεις τσεκαρισμένο το «Διαγραφή του αρχείου»).",
            "Μην το στέλνεις με email και μην το αφήνεις σε κοινόχρηστο φάκελο.",
        };
        // Inserts the ΑΜΕ/ΑΜΚΑ line just before the Email line, which is found by its exact text,
        // so editing that Email string in the list must be matched here.
        if (includeKeao)
            lines.Insert(lines.IndexOf("Email: προαιρετικό, πολλά με κόμμα."),
                "ΑΜΕ/ΑΜΚΑ: προαιρετικό (Οφειλές ΚΕΑΟ). 11 ψηφία = ΑΜΚΑ, αλλιώς Αρ. Μητρώου Εργοδότη.");
        // Drops the TAXIS instruction and the line asking for at least one credential pair, since
        // only the myDATA columns remain.
        if (!includeTaxis) lines.RemoveAll(l => l.StartsWith("TAXIS") || l.StartsWith("Χρειάζεται τουλάχιστον"));
        for (var i = 0; i < lines.Count; i++)
        {
            instr.Cell(i + 1, 1).Value = lines[i];
            if (i == 0 || lines[i].StartsWith("ΑΣΦΑΛΕΙΑ")) instr.Cell(i + 1, 1).Style.Font.Bold = true;
        }
        instr.Column(1).Width = 110;
        // Makes the client sheet the one shown when the file opens, rather than the instructions
        // sheet added last.
        ws.SetTabActive();
        wb.SaveAs(path);
    }

    // ----------------------------------------------------------------- read

    public static List<ImportRow> Read(string path, bool readKeao = true)
    {
        // Διαβάζουμε από stream με FileShare read/write/delete, ώστε να δουλεύει
        // και όταν ο χρήστης έχει το αρχείο ανοιχτό στο Excel (κοινό φαινόμενο).
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Read(stream, readKeao);
    }

    /// <summary>
    /// Loads the whole workbook and maps each known header to a column. It returns one ImportRow
    /// per non-blank data row, with per-cell problems recorded on the row rather than thrown.
    /// </summary>
    public static List<ImportRow> Read(Stream stream, bool readKeao = true)
    {
        XLWorkbook wb;
        // Any failure to open is rethrown as InvalidDataException with a user message, keeping the
        // original as the inner exception.
        try { wb = new XLWorkbook(stream); }
        catch (Exception e) { throw new InvalidDataException("Το αρχείο δεν είναι Excel (.xlsx) ή είναι κατεστραμμένο.", e); }
        using (wb)
        {
            // Prefers the sheet whose normalized name matches SheetName and falls back to the
            // first sheet, so a renamed sheet still imports.
            var ws = wb.Worksheets.FirstOrDefault(w => Norm(w.Name) == Norm(SheetName)) ?? wb.Worksheets.First();
            var lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
            var map = new Dictionary<Col, int>();
            for (var c = 1; c <= lastCol; c++)
            {
                var h = ws.Cell(1, c).GetString();
                // When two headers map to the same field, the leftmost one wins.
                if (Aliases.TryGetValue(Norm(h), out var col) && !map.ContainsKey(col)) map[col] = c;
            }
            // Without a mapping, Value() returns "" for this field, so the ΑΜΕ/ΑΜΚΑ column is ignored.
            if (!readKeao) map.Remove(Col.AmeAmka);
            // ΑΦΜ and Επωνυμία columns are mandatory, and at least one of the myDATA user_id or
            // TAXIS user columns must exist; each failure throws before any row is read.
            var missing = new[] { Col.Afm, Col.Name }.Where(c => !map.ContainsKey(c)).ToList();
            if (missing.Count > 0)
                throw new InvalidDataException("Λείπουν οι στήλες " + string.Join(", ", missing.Select(m => Headers[(int)m])) +
                                               ". Χρησιμοποίησε το template της εφαρμογής.");
            if (!map.ContainsKey(Col.UserId) && !map.ContainsKey(Col.TaxisUser))
                throw new InvalidDataException(
                    "Δεν βρέθηκαν στήλες κωδικών (myDATA ή TAXIS). Χρησιμοποίησε το template της εφαρμογής.");

            var rows = new List<ImportRow>();
            // An empty sheet yields 1, so the loop is skipped and an empty list comes back.
            var last = ws.LastRowUsed()?.RowNumber() ?? 1;
            for (var r = 2; r <= last; r++)
            {
                // Αριθμητικά κελιά (π.χ. ΑΜΚΑ ως 1,2345E+10, user_id σκέτος αριθμός)
                // διαβάζονται σωστά και με ένδειξη προτροπής προς τον χρήστη.
                var numeric = new HashSet<Col>();
                // Returns the cell as text and records in numeric which fields came from number
                // cells, for the checks made after the row is built.
                string Value(Col c, bool trim = true)
                {
                    if (!map.TryGetValue(c, out var col)) return "";
                    var cell = ws.Cell(r, col);
                    string txt;
                    if (cell.DataType == XLDataType.Number)
                    {
                        numeric.Add(c);
                        var d = cell.GetDouble();
                        // Whole numbers under 1e15 are printed through long, so they come out as
                        // plain digits with no decimal point or exponent; other values use the
                        // invariant double format.
                        txt = d == Math.Floor(d) && Math.Abs(d) < 1e15
                            ? ((long)d).ToString(CultureInfo.InvariantCulture)
                            : d.ToString(CultureInfo.InvariantCulture);
                    }
                    else txt = cell.GetString();
                    // Μόνο αλλαγές γραμμής στο τέλος (Windows CRLF)· ο κενός χαρακτήρας ΔΕΝ κόβεται.
                    return trim ? txt.Trim() : txt.TrimEnd('\r', '\n');
                }
                // Spaces inside the ΑΦΜ are removed and ΑΜΕ/ΑΜΚΑ goes through CleanAmeAmka, while
                // the TAXIS password keeps its spaces.
                var row = new ImportRow
                {
                    RowNumber = r,
                    Afm = Value(Col.Afm).Replace(" ", ""),
                    Name = Value(Col.Name),
                    UserId = Value(Col.UserId),
                    SubscriptionKey = Value(Col.Key),
                    TaxisUsername = Value(Col.TaxisUser),
                    TaxisPassword = Value(Col.TaxisPass, trim: false),
                    AmeAmka = CleanAmeAmka(Value(Col.AmeAmka)),
                    Email = Value(Col.Email),
                };
                // The password is trimmed only for this blank test, so a row holding nothing but
                // spaces in that cell counts as empty.
                if ((row.Afm + row.Name + row.UserId + row.SubscriptionKey + row.TaxisUsername +
                     row.TaxisPassword.Trim() + row.AmeAmka + row.Email).Length == 0)
                {
                    continue; // κενή γραμμή
                }
                // Αριθμητικό κελί χάνει τα αριστερά 0 (ο ΑΦΜ συμπληρώνεται, ο ΑΜΚΑ δηλώνεται ως λάθος).
                if (numeric.Contains(Col.Afm) && row.Afm.Length is > 0 and < 9 && row.Afm.All(char.IsAsciiDigit))
                {
                    // A number cell 12345678 reads as "12345678" and is padded to "012345678";
                    // negative numbers keep a '-' and are left alone.
                    row.Afm = row.Afm.PadLeft(9, '0');
                    row.ReadWarnings.Add("ο ΑΦΜ ήταν αριθμός στο Excel, συμπληρώθηκαν μηδενικά μπροστά");
                }
                // Credentials in number cells can't be repaired, so they become read errors, which
                // Validate copies into Errors.
                foreach (var (c, label) in new[] {
                             (Col.UserId, "myDATA user_id"), (Col.Key, "Subscription Key"),
                             (Col.TaxisUser, "TAXIS user"), (Col.TaxisPass, "TAXIS pass") })
                    if (numeric.Contains(c))
                        row.ReadErrors.Add("η στήλη " + label + " πρέπει να είναι Κείμενο στο Excel (ο αριθμός μπορεί να έχασε μηδενικά)");
                // A 10-digit value from a number cell suggests an 11-digit ΑΜΚΑ that lost its
                // leading zero.
                if (numeric.Contains(Col.AmeAmka) && row.AmeAmka.Length == 10)
                    row.ReadErrors.Add("η στήλη ΑΜΕ/ΑΜΚΑ πρέπει να είναι Κείμενο (πιθανός ΑΜΚΑ χωρίς το 0)");
                rows.Add(row);
                // Checked after adding, so the 2001st non-blank row throws and no rows are
                // returned.
                if (rows.Count > MaxRows)
                    throw new InvalidDataException($"Το αρχείο έχει πάνω από {MaxRows} γραμμές. Χώρισέ το σε μικρότερα.");
            }
            return rows;
        }
    }

    /// <summary>
    /// Removes spaces, hyphens, dots and no-break spaces, so "120.345-678 90" becomes
    /// "12034567890"; other characters stay, and Validate warns about non-digits.
    /// </summary>
    internal static string CleanAmeAmka(string s) =>
        new string(s.Where(ch => ch is not (' ' or '-' or '.' or '\u00A0')).ToArray());

    // ----------------------------------------------------------------- validate

    public static void Validate(IReadOnlyList<ImportRow> rows, IReadOnlyList<ClientInfo> existing, bool updateExisting)
    {
        // Maps each ΑΦΜ that appears in more than one row to all its row numbers; empty ΑΦΜ are
        // left out, so rows missing it are not also flagged as duplicates.
        var dups = rows.Where(r => r.Afm.Length > 0).GroupBy(r => r.Afm)
                       .Where(g => g.Count() > 1).ToDictionary(g => g.Key, g => g.Select(x => x.RowNumber).ToList());

        foreach (var r in rows)
        {
            // Clearing first and re-adding ReadErrors makes repeated calls give the same result.
            r.Errors.Clear();
            r.Warnings.Clear();
            r.Errors.AddRange(r.ReadErrors);
            void warn(string w) => r.Warnings.Add(w);
            if (r.Name.Length == 0) r.Errors.Add("λείπει η επωνυμία");
            if (r.Afm.Length == 0) r.Errors.Add("λείπει ο ΑΦΜ");
            else if (!AfmNameResolver.IsValidGreekAfm(r.Afm)) r.Errors.Add("λάθος ΑΦΜ (9 ψηφία με ψηφίο ελέγχου)");
            // Lists only the other rows, so an ΑΦΜ found in rows 3 and 7 reports row 7 on row 3
            // and row 3 on row 7.
            if (dups.TryGetValue(r.Afm, out var rowsOf)) r.Errors.Add("ο ΑΦΜ υπάρχει και στις γραμμές " + string.Join(", ", rowsOf.Where(n => n != r.RowNumber)));
            // Each credential pair must be complete or absent; having only one half is an error
            // naming the missing half.
            if ((r.UserId.Length > 0) != (r.SubscriptionKey.Length > 0))
                r.Errors.Add("myDATA: λείπει " + (r.UserId.Length == 0 ? "το user_id" : "το Subscription Key"));
            if ((r.TaxisUsername.Length > 0) != r.HasTaxisPassword)
                r.Errors.Add("TAXIS: λείπει " + (r.TaxisUsername.Length == 0 ? "το όνομα χρήστη" : "ο κωδικός"));
            // The general message is added only when no half-pair error already explains the
            // problem.
            if (!r.HasMyData && !r.HasTaxis && !r.Errors.Any(e => e.StartsWith("myDATA") || e.StartsWith("TAXIS")))
                r.Errors.Add("χρειάζονται κωδικοί myDATA ή TAXIS");
            if (r.HasMyData && !r.HasTaxis) warn("χωρίς TAXIS: δεν θα τραβά Μηνιαία/Αιτήματα");
            if (r.HasTaxis && !r.HasMyData) warn("χωρίς myDATA: δεν θα τραβά έσοδα/έξοδα");
            if (r.AmeAmka.Length > 0)
            {
                if (!r.AmeAmka.All(char.IsAsciiDigit)) warn("ΑΜΕ/ΑΜΚΑ με μη ψηφία");
                if (!r.HasTaxis) warn("ΑΜΕ/ΑΜΚΑ χωρίς TAXIS: η ΚΕΑΟ θέλει κωδικούς TAXISnet");
            }
            if (r.Email.Length > 0)
            {
                var badMails = r.Email.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
                                .Where(x => !Mailer.ParseAddresses(x).Any()).ToList();
                if (badMails.Count > 0) warn("αγνοείται email: " + string.Join(", ", badMails));
            }
            // Matches existing clients by trimmed ΑΦΜ; the action is set even for rows that have
            // errors.
            var match = r.Afm.Length > 0 ? existing.FirstOrDefault(c => c.Afm.Trim() == r.Afm) : null;
            r.ExistingId = match?.Id;
            r.Action = match == null ? ImportAction.Add :
                       updateExisting ? ImportAction.Update : ImportAction.Skip;
            if (match != null) warn(updateExisting ? "υπάρχει ήδη — θα ενημερωθεί" : "υπάρχει ήδη — παράλειψη");
            // Rows without myDATA need no check; a row with myDATA moves to Pending only from
            // NotNeeded, so any other state left by an earlier run is kept.
            if (!r.HasMyData) r.MyDataCheck = MyDataCheck.NotNeeded;
            else if (r.MyDataCheck == MyDataCheck.NotNeeded) r.MyDataCheck = MyDataCheck.Pending;
        }
    }

    /// <summary>
    /// Projects the client total: only rows that will be imported with Add raise the count, while
    /// updates and skips don't.
    /// </summary>
    public static int CountAfter(IReadOnlyList<ImportRow> rows, int existingCount) =>
        existingCount + rows.Count(r => r.WillImport && r.Action == ImportAction.Add);

    // ----------------------------------------------------------------- apply

    public static (int added, int updated) Apply(IReadOnlyList<ImportRow> rows, List<ClientInfo> clients)
    {
        int added = 0, updated = 0;
        // Only rows whose WillImport is true are applied, and their emails are rebuilt from
        // ParseAddresses and joined with ", ".
        foreach (var r in rows.Where(x => x.WillImport))
        {
            var emails = string.Join(", ", Mailer.ParseAddresses(r.Email));
            if (r.Action == ImportAction.Update)
            {
                var c = clients.FirstOrDefault(x => x.Id == r.ExistingId);
                // If no client has ExistingId, the row falls through and, being Update rather than
                // Add, is neither added nor counted.
                if (c != null)
                {
                    // Update overwrites only what the row supplies: the name when non-empty, each
                    // credential pair only when present, ΑΜΕ/ΑΜΚΑ when given, and emails only when
                    // any parse.
                    if (r.Name.Length > 0) c.Name = r.Name;
                    if (r.HasMyData) { c.UserId = r.UserId; c.SubscriptionKey = r.SubscriptionKey; }
                    if (r.HasTaxis) { c.TaxisUsername = r.TaxisUsername; c.TaxisPassword = r.TaxisPassword; }
                    if (r.AmeAmka.Length > 0) { c.Amka = r.Amka; c.Ame = r.Ame; }
                    if (emails.Length > 0) c.Emails = emails;
                    updated++;
                    continue;
                }
            }
            if (r.Action == ImportAction.Add)
            {
                clients.Add(new ClientInfo
                {
                    Name = r.Name, Afm = r.Afm, UserId = r.UserId, SubscriptionKey = r.SubscriptionKey,
                    TaxisUsername = r.TaxisUsername, TaxisPassword = r.TaxisPassword,
                    Amka = r.Amka, Ame = r.Ame, Emails = emails,
                });
                added++;
            }
        }
        return (added, updated);
    }

    /// <summary>
    /// Yields five values per row, the four credential fields and Amka, including empty ones.
    /// </summary>
    public static IEnumerable<string> Secrets(IEnumerable<ImportRow> rows) =>
        rows.SelectMany(r => new[] { r.UserId, r.SubscriptionKey, r.TaxisUsername, r.TaxisPassword, r.Amka });

    /// <summary>
    /// The values double as indexes into Headers, so the two must stay in the same order.
    /// </summary>
    enum Col
    {
        Afm = 0,
        Name = 1,
        UserId = 2,
        Key = 3,
        TaxisUser = 4,
        TaxisPass = 5,
        AmeAmka = 6,
        Email = 7,
    }
}
