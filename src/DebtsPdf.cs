using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MyDataDocs.Core;

public static class DebtsPdf
{
    static DebtsPdf()
    {
        // QuestPDF settings are process-wide, so every document built later in the process uses
        // the Community license. Missing glyphs or font families no longer throw during
        // generation.
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
        // Font is readonly and is assigned only here. Every later Save or SaveKeao call uses the
        // family chosen once at type initialisation.
        Font = RegisterFont();
    }

    /// <summary>
    /// Tries the candidate families in list order and returns the name of the first one that has at
    /// least one existing file and whose files all register without an exception. That name becomes
    /// the default text font of both document kinds.
    /// </summary>
    private static string RegisterFont()
    {
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        foreach (var (name, files) in new (string, string[])[]
        {
            ("Arial", new[] { Path.Combine(win, "arial.ttf"), Path.Combine(win, "arialbd.ttf") }),
            ("Segoe UI", new[] { Path.Combine(win, "segoeui.ttf"), Path.Combine(win, "segoeuib.ttf") }),
            ("DejaVu Sans", new[] { "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
                                    "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf" }),
        })
        {
            // Only files present on disk are registered. A family with just its regular file found
            // is still chosen, and an empty path from an unavailable special folder is filtered
            // out.
            var found = files.Where(f => !string.IsNullOrEmpty(f) && File.Exists(f)).ToList();
            if (found.Count == 0)
            {
                continue;
            }

            try
            {
                // Each stream is disposed right after registration. If any file of the family
                // throws, the catch below moves on to the next candidate instead of failing the
                // type initialiser.
                foreach (string f in found)
                {
                    using var s = File.OpenRead(f);
                    FontManager.RegisterFontFromStream(s);
                }

                return name;
            }
            catch
            {
                // try the next candidate family
            }
        }

        // Returned when no candidate registered. The name is handed to QuestPDF as is, and this
        // method registers no file for it.
        return "Lato";
    }

    private static readonly string Font;
    private const string Smoke = "#F5F5F5";

    /// <summary>Σημείωση στο κάτω μέρος του PDF. Από προεπιλογή το «MyDataDocs».</summary>
    public static string FooterNote { get; set; } = "MyDataDocs";

    /// <summary>
    /// The name is built from the client name and the fetch date, passed through
    /// FileNaming.Sanitize with "Οφειλές" as its second argument, and then given the .pdf
    /// extension.
    /// </summary>
    public static string FileName(ClientInfo c, DebtsResult r) =>
        FileNaming.Sanitize($"Οφειλές ΑΑΔΕ {c.Name} {r.FetchedAt:yyyy-MM-dd}", "Οφειλές") + ".pdf";

    public static void Save(DebtsResult r, ClientInfo client, string path)
    {
        // GetFullPath runs first so that a bare file name still yields its containing directory.
        // The directory must exist before GeneratePdf writes the file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        var doc = Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(14, Unit.Millimetre);
                page.DefaultTextStyle(t => t.FontFamily(Font).FontSize(9));

                page.Header().Column(h =>
                {
                    // The AFM shown comes from the result and falls back to the client's AFM when
                    // the result's is null.
                    h.Item().Background(Smoke).Border(0.5f).Padding(6).Text(
                        $"ΟΦΕΙΛΕΣ ΠΡΟΣ ΤΟ ΔΗΜΟΣΙΟ - {client.Name} - {r.Afm ?? client.Afm}").FontSize(12).Bold();
                    // The source is appended in parentheses only when it differs from "ΑΑΔΕ".
                    h.Item().PaddingTop(4).Text(
                        $"Ημερομηνία Πληροφόρησης: {r.FetchedAt:dd/MM/yyyy HH:mm}" +
                        (r.Source == "ΑΑΔΕ" ? "" : $" ({r.Source})"));
                });

                page.Content().PaddingTop(8).Column(col =>
                {
                    col.Spacing(6);

                    // The placeholder is used only when there are no items and the grand total is
                    // exactly zero. A non-zero total with no items still renders the totals, the
                    // boxes and the (skipped) empty sections.
                    if (!r.All.Any() && r.GrandTotal == 0)
                    {
                        col.Item().PaddingTop(30).AlignCenter()
                           .Text("ΔΕΝ ΥΠΑΡΧΟΥΝ ΑΠΟΘΗΚΕΥΜΕΝΕΣ ΟΦΕΙΛΕΣ ΠΡΟΣ ΤΟ ΔΗΜΟΣΙΟ").FontSize(11).Bold();
                        return;
                    }

                    col.Item().Text(t =>
                    {
                        t.Span("Συνολικό Ποσό Οφειλής Εντός κι Εκτός Ρύθμισης: ").Bold();
                        t.Span(AadeDebts.Fmt(r.GrandTotal)).Bold().FontSize(11);
                    });

                    col.Item().Row(row =>
                    {
                        // SummaryKeys is split by position: entries 0–3 fill the left box and
                        // entries 4–7 fill the right. Skip and Take simply yield fewer rows if the
                        // list is shorter.
                        row.RelativeItem(1).Element(e => SummaryBox(e, "ΣΤΟΙΧΕΙΑ ΕΚΤΟΣ ΡΥΘΜΙΣΗΣ", r, 0, 4));
                        row.ConstantItem(10);
                        row.RelativeItem(1).Element(e => SummaryBox(e, "ΣΤΟΙΧΕΙΑ ΡΥΘΜΙΣΕΩΝ", r, 4, 4));
                    });

                    // Section returns without output for an empty list, so a result with only
                    // regulated debts shows no "Εκτός Ρύθμισης" heading.
                    Section(col, "Οφειλές Εκτός Ρύθμισης", r.Unregulated, false);
                    Section(col, "Οφειλές Εντός Ρύθμισης", r.Regulated, true);
                });

                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text(FooterNote).FontSize(7).FontColor(Colors.Grey.Medium);
                    row.AutoItem().Text(t => { t.Span("Σελ. "); t.CurrentPageNumber(); });
                });
            });
        });

        doc.GeneratePdf(path);
    }

    /// <summary>
    /// Draws a titled bordered box with one label/amount row per selected summary key. Each amount
    /// is read from the result with r.Get and formatted with AadeDebts.Fmt.
    /// </summary>
    private static void SummaryBox(IContainer c, string title, DebtsResult r, int from, int count)
    {
        c.Border(0.5f).Column(col =>
        {
            col.Item().Background(Smoke).Padding(4).Text(title).Bold();
            foreach (var (key, label, _) in AadeDebts.SummaryKeys.Skip(from).Take(count))
            {
                col.Item().BorderTop(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(2).PaddingHorizontal(4).Row(row =>
                {
                    row.RelativeItem().Text(label);
                    row.ConstantItem(80).AlignRight().Text(AadeDebts.Fmt(r.Get(key)));
                });
            }
        });
    }

    /// <summary>
    /// Emits a heading and then one bordered card per debt. The left 70 mm holds the debt's details
    /// and the rest holds its installments table.
    /// </summary>
    private static void Section(ColumnDescriptor col, string title, List<DebtItem> items, bool regulated)
    {
        if (items.Count == 0)
        {
            return;
        }

        col.Item().PaddingTop(8).Text(title).FontSize(11).Bold();
        foreach (var d in items)
        {
            col.Item().Border(0.5f).Padding(5).Row(row =>
            {
                row.ConstantItem(70, Unit.Millimetre).Column(left =>
                {
                    // An empty title is shown as a dash, so the first line of the card is never
                    // blank.
                    left.Item().Text(d.Title.Length > 0 ? d.Title : "—").Bold();
                    left.Item().Text("Τ.Ο.: " + (string.IsNullOrWhiteSpace(d.PaymentCode) ? "-" : d.PaymentCode));
                    // Columns with empty values are dropped. So are columns whose value equals the
                    // title, so the title is not repeated beneath itself.
                    foreach (var (k, v) in d.Columns.Where(kv => kv.Value.Length > 0 && kv.Value != d.Title))
                    {
                        left.Item().Text($"{k}: {v}").FontSize(8);
                    }

                    // The discount block is optional, and its pairs are printed in the
                    // dictionary's enumeration order.
                    if (d.Discount is not null)
                    {
                        foreach (var (k, v) in d.Discount)
                        {
                            left.Item().Text($"{k}: {v}").FontSize(8);
                        }
                    }
                });
                row.ConstantItem(4, Unit.Millimetre);
                row.RelativeItem().Element(e => InstallmentsTable(e, d.Installments));
            });
        }
    }

    /// <summary>
    /// Builds a table from heterogeneous row dictionaries. Its columns are the union of all keys,
    /// and a bottom totals row sums the columns that look numeric.
    /// </summary>
    private static void InstallmentsTable(IContainer c, List<Dictionary<string, string>> rows)
    {
        if (rows.Count == 0)
        {
            c.Text("Χωρίς ανάλυση δόσεων").FontSize(8).Italic();
            return;
        }

        // Keys keep first-seen order and are capped at six. For example, rows {A,B} and {A,C} give
        // columns A,B,C, and any key beyond the sixth is never printed.
        var cols = rows.SelectMany(r => r.Keys).Distinct().Take(6).ToList();
        c.Table(t =>
        {
            t.ColumnsDefinition(cd => { foreach (string _ in cols) cd.RelativeColumn(); });
            t.Header(h =>
            {
                foreach (string col in cols)
                {
                    h.Cell().Background(Smoke).Border(0.5f).Padding(2).Text(col).FontSize(7).Bold();
                }
            });
            foreach (var r in rows)
            {
                foreach (string col in cols)
                {
                    // QuestPDF fills table cells row by row, so every row must emit exactly one
                    // cell per column. A missing key therefore becomes an empty cell rather than
                    // being skipped, which would shift later values left.
                    t.Cell().Border(0.5f).Padding(2).Text(r.TryGetValue(col, out string? v) ? v : "").FontSize(7);
                }
            }

            foreach (string col in cols)
            {
                // A column is summed only if its name contains neither "Α/Α" nor "Ημ/νία" and
                // every non-empty value matches the pattern: an optional minus, digits and dots,
                // then an optional comma part. "1.234,56" qualifies, while "12/03" or any text
                // disqualifies the whole column.
                bool isSum = !col.Contains("Α/Α") && !col.Contains("Ημ/νία", StringComparison.OrdinalIgnoreCase) &&
                             rows.All(r => !r.TryGetValue(col, out string? v) || v.Length == 0 ||
                                           System.Text.RegularExpressions.Regex.IsMatch(v, @"^-?[\d.]+(,\d+)?$"));
                // The first column always carries the "ΣΥΝΟΛΑ" label, even when it is numeric. The
                // other summable columns are parsed with AadeDebts.ParseNumber and formatted with
                // Keao.Format, and the rest get an empty cell.
                string s = col == cols[0] ? "ΣΥΝΟΛΑ" :
                    isSum ? Keao.Format(rows.Sum(r => AadeDebts.ParseNumber(r.GetValueOrDefault(col)))) : "";
                t.Cell().Border(0.5f).Background(Smoke).Padding(2).Text(s).FontSize(7).Bold();
            }
        });
    }

    // ===================== Κ.Ε.Α.Ο. =====================
    public static string KeaoFileName(ClientInfo c, KeaoResult r) =>
        FileNaming.Sanitize($"Οφειλές ΚΕΑΟ {c.Name} {r.FetchedAt:yyyy-MM-dd}", "Οφειλές ΚΕΑΟ") + ".pdf";

    /// <summary>
    /// Follows the same flow as Save but uses tighter margins and 8-point text. The header uses
    /// only the client's AFM.
    /// </summary>
    public static void SaveKeao(KeaoResult r, ClientInfo client, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        var doc = Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(12, Unit.Millimetre);
                page.DefaultTextStyle(t => t.FontFamily(Font).FontSize(8));

                page.Header().Background(Smoke).Border(0.5f).Padding(6).Text(
                    $"ΟΦΕΙΛΕΣ ΠΡΟΣ ΤΟ ΔΗΜΟΣΙΟ (Κ.Ε.Α.Ο) - {client.Name} - {client.Afm}").FontSize(12).Bold();

                page.Content().PaddingTop(8).Column(col =>
                {
                    col.Spacing(6);

                    // With no agencies, only the placeholder appears. Otherwise each agency gets
                    // its own block, followed by a grand-total row of three boxes.
                    if (r.Agencies.Count == 0)
                    {
                        col.Item().PaddingTop(30).AlignCenter()
                           .Text("ΔΕΝ ΥΠΑΡΧΟΥΝ ΑΠΟΘΗΚΕΥΜΕΝΕΣ ΟΦΕΙΛΕΣ ΠΡΟΣ ΤΟ ΔΗΜΟΣΙΟ").FontSize(11).Bold();
                    }
                    else
                    {
                        foreach (var a in r.Agencies)
                        {
                            KeaoAgencyBlock(col, a, r.FetchedAt);
                        }

                        // Συγκεντρωτικά γενικού αθροίσματος ανά κατηγορία
                        col.Item().PaddingTop(10).Text("Γενικό Σύνολο").FontSize(11).Bold();
                        // Each of the three boxes is built per agency and then summed position by
                        // position. For example, agency balances of 10 and 5 give a grand
                        // "Υπόλοιπο" of 15.
                        col.Item().Element(e => KeaoSummaries(e,
                            Sum(r.Agencies.Select(ChargesBox)), Sum(r.Agencies.Select(CreditsBox)),
                            Sum(r.Agencies.Select(SettlementsBox))));
                    }
                });

                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text(FooterNote).FontSize(7).FontColor(Colors.Grey.Medium);
                    row.AutoItem().Text(t => { t.Span("Σελ. "); t.CurrentPageNumber(); });
                });
            });
        });

        doc.GeneratePdf(path);
    }

    /// <summary>
    /// Sums lists element-wise by index and takes the labels from the first list. This relies on
    /// every list having the same length and order, which holds because each box builder returns a
    /// fixed sequence. No lists yields an empty result.
    /// </summary>
    private static List<(string, decimal)> Sum(IEnumerable<List<(string, decimal)>> boxes)
    {
        var list = boxes.ToList();
        return list.Count == 0 ? new List<(string, decimal)>()
            : list[0].Select((x, i) => (x.Item1, list.Sum(b => b[i].Item2))).ToList();
    }

    /// <summary>
    /// Most figures come from the agency's labelled values, whose keys end in ':'. "Πρόσθετα Τέλη"
    /// is instead the sum of the charges' Extra amounts, and "Υπόλοιπο" is the agency balance.
    /// </summary>
    private static List<(string, decimal)> ChargesBox(KeaoAgency a) => new()
    {
        ("Χρεώση", a.Get("Χρέωση:")), ("Πίστωση", a.Get("Πίστωση:")), ("Έκπτωση", a.Get("Έκπτωση:")),
        ("Διαγραφή", a.Get("Διαγραφή:")), ("Πρόσθετα Τέλη", a.Charges.Sum(c => c.Extra)),
        ("Έκπτωση Πρόσθετων Τελών", a.Get("Έκπτωση Προσθέτων Τελών:")),
        ("Καταβληθέντα Πρόσθετα Τέλη", a.Get("Καταβληθέντα Πρόσθετα Τέλη:")),
        ("Υπόλοιπο", a.Balance),
    };

    /// <summary>
    /// Every label is looked up through CreditSummary, so a summary the page lacks shows as 0
    /// instead of failing.
    /// </summary>
    private static List<(string, decimal)> CreditsBox(KeaoAgency a)
    {
        return new()
        {
            ("Κύρια Εισφορά", CreditSummary(a, "Κύρια Εισφορά")), ("Πρόσθετα Τέλη", CreditSummary(a, "Πρόσθετα Τέλη")),
            ("Προσαυξήσεις", CreditSummary(a, "Προσαυξήσεις")), ("Συνολικό Ποσό", CreditSummary(a, "Συνολικό Ποσό")),
        };
    }

    // The credits summary is keyed by the page's labels, which end in ':'.
    private static decimal CreditSummary(KeaoAgency a, string k) => a.CreditsSummary.TryGetValue(k + ":", out decimal v) ? v : 0;

    /// <summary>
    /// Only active settlements count towards the box. Inactive ones still get their own cards in
    /// the agency block.
    /// </summary>
    private static List<(string, decimal)> SettlementsBox(KeaoAgency a)
    {
        var act = a.Settlements.Where(s => s.IsActive).ToList();
        return new()
        {
            ("Κύρια Εισφορά", act.Sum(s => s.Main)), ("Πρόσθετα Τέλη", act.Sum(s => s.Extra)),
            ("Τόκος", act.Sum(s => s.Interest)), ("Συνολικό Ποσό", act.Sum(s => s.Total)),
        };
    }

    /// <summary>
    /// Lays out the charges, credits and settlements boxes side by side as equal-width columns with
    /// 6-point gaps. The same layout serves both each agency and the grand total.
    /// </summary>
    private static void KeaoSummaries(IContainer c,
        List<(string, decimal)> ch, List<(string, decimal)> cr, List<(string, decimal)> st) =>
        c.Row(row =>
        {
            row.RelativeItem().Element(e => Box(e, "ΧΡΕΩΣΕΙΣ ΟΦΕΙΛΩΝ", ch));
            row.ConstantItem(6);
            row.RelativeItem().Element(e => Box(e, "ΠΙΣΤΩΣΕΙΣ ΟΦΕΙΛΩΝ", cr));
            row.ConstantItem(6);
            row.RelativeItem().Element(e => Box(e, "ΡΥΘΜΙΣΕΙΣ", st));
        });

    /// <summary>
    /// Prints one label/amount row per tuple in list order, with amounts formatted by Keao.Format.
    /// </summary>
    private static void Box(IContainer c, string title, List<(string Label, decimal V)> rows) =>
        c.Border(0.5f).Column(col =>
        {
            col.Item().Background(Smoke).Padding(3).Text(title).Bold();
            foreach (var (l, v) in rows)
            {
                col.Item().BorderTop(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(1.5f)
                   .PaddingHorizontal(3).Row(r =>
                   {
                       r.RelativeItem().Text(l);
                       r.ConstantItem(60).AlignRight().Text(Keao.Format(v));
                   });
            }
        });

    /// <summary>
    /// Renders nothing when there are no rows. Each row array must have exactly one entry per
    /// header, or the row-by-row cell filling shifts every later value.
    /// </summary>
    private static void Grid(ColumnDescriptor col, string title, string[] headers,
        IEnumerable<string[]> rows)
    {
        var data = rows.ToList();
        if (data.Count == 0)
        {
            return;
        }

        col.Item().PaddingTop(4).Text(title).Bold();
        col.Item().Table(t =>
        {
            t.ColumnsDefinition(cd => { foreach (string _ in headers) cd.RelativeColumn(); });
            t.Header(h =>
            {
                foreach (string c in headers)
                {
                    h.Cell().Background(Smoke).Border(0.5f).Padding(2).Text(c).FontSize(7).Bold();
                }
            });
            foreach (var r in data)
            {
                foreach (string c in r)
                {
                    t.Cell().Border(0.5f).Padding(2).Text(c).FontSize(7);
                }
            }
        });
    }

    /// <summary>
    /// Draws one agency in a fixed order: the identity table, any warnings, the three summary
    /// boxes, the charges grid, the credits grid, and then one card per settlement.
    /// </summary>
    private static void KeaoAgencyBlock(ColumnDescriptor col, KeaoAgency a, DateTime fetched)
    {
        // Πίνακας φορέα
        col.Item().PaddingTop(6).Table(t =>
        {
            // Four columns are declared, so the four header cells and the four value cells below
            // them form exactly two rows.
            t.ColumnsDefinition(cd => { cd.RelativeColumn(2); cd.RelativeColumn(2); cd.RelativeColumn(1.4f); cd.RelativeColumn(1.2f); });
            foreach (string h in new[] { "Φορέας - ΑΜΟ", "Ταυτότητα Πληρωμής Οφειλών ΚΕΑΟ", "Κωδ. Πληρωμής (Covid)", "Ημ/νία Πληροφόρησης" })
            {
                t.Cell().Background(Smoke).Border(0.5f).Padding(2).Text(h).Bold();
            }
            // Only the date part of the fetch time is printed here.
            foreach (string v in new[] { a.Title, a.DebtorId, a.CovidCode, fetched.ToString("dd/MM/yyyy") })
            {
                t.Cell().Border(0.5f).Padding(2).Text(v);
            }
        });

        foreach (string w in a.Warnings)
        {
            col.Item().Text("⚠ " + w).FontSize(7).Italic();
        }

        col.Item().Element(e => KeaoSummaries(e, ChargesBox(a), CreditsBox(a), SettlementsBox(a)));

        // Each row array has eleven entries to match the eleven headers. The "Καταβληθέντα Τέλη"
        // position is filled with an empty string to keep the alignment.
        Grid(col, "Χρεώσεις Οφειλών", new[] { "Ημ/νία Έκδοσης", "Παραστατικό", "Αρ. & Ημ/νία Βεβαίωσης",
            "Χρέωση", "Πίστωση", "Έκπτωση", "Διαγραφή", "Πρόσθετα Τέλη", "Υπόλοιπο", "Καταβληθέντα Τέλη",
            "Έκπτωση Τελών" },
            a.Charges.Select(c => new[] { c.Date, c.Document, c.Certification, Keao.Format(c.Charge), Keao.Format(c.Credit),
                Keao.Format(c.Discount), Keao.Format(c.WriteOff), Keao.Format(c.Extra), Keao.Format(c.PdfBalance), "",
                Keao.Format(c.ExtraDiscount) }));

        Grid(col, "Πιστώσεις Οφειλών", new[] { "Ημ/νία Έκδοσης", "Παραστατικό", "Κωδικός Κίνησης",
            "Κύρια Εισφορά", "Πρόσθετα Τέλη", "Προσαυξήσεις", "Συνολικό Ποσό" },
            a.Credits.Select(c => new[] { c.Date, c.Document, c.MoveCode, Keao.Format(c.Main), Keao.Format(c.Extra),
                Keao.Format(c.Surcharges), Keao.Format(c.Total) }));

        // Cards are drawn for every settlement, whether active or not, in the order the agency
        // lists them.
        foreach (var s in a.Settlements)
        {
            col.Item().Border(0.5f).Padding(4).Row(row =>
            {
                row.ConstantItem(62, Unit.Millimetre).Column(left =>
                {
                    // When a settlement has no type text, the generic label "Ρύθμιση" is shown.
                    left.Item().Background(Smoke).Padding(2).Text(s.Type.Length > 0 ? s.Type : "Ρύθμιση").Bold();
                    foreach (var (k, v) in new[] { ("Αρ - Ημ/νία Απόφασης", s.Decision), ("Κύρια Εισφορά", Keao.Format(s.Main)),
                        ("Πρόσθετα Τέλη", Keao.Format(s.Extra)), ("Τόκος", Keao.Format(s.Interest)), ("Κατάσταση", s.Status),
                        ("Τελευταία Δόση", s.LastDue) })
                    {
                        left.Item().Text($"{k}: {v}");
                    }
                });
                row.ConstantItem(4, Unit.Millimetre);
                row.RelativeItem().Element(e =>
                {
                    if (s.Installments.Count == 0)
                    {
                        e.Text("Χωρίς ανάλυση δόσεων").Italic();
                        return;
                    }
                    e.Table(t =>
                    {
                        // One fixed 38-point column and five relative ones give six columns,
                        // matching the six headers and the six values emitted per installment.
                        t.ColumnsDefinition(cd => { cd.ConstantColumn(38); cd.RelativeColumn(); cd.RelativeColumn(); cd.RelativeColumn(); cd.RelativeColumn(); cd.RelativeColumn(); });
                        foreach (var h in new[] { "Α/Α", "Ημ/νία Λήξης", "Ποσό Δόσης", "Προσαύξηση", "Υπόλοιπο", "Κατάσταση" })
                            t.Cell().Background(Smoke).Border(0.5f).Padding(2).Text(h).FontSize(7).Bold();
                        foreach (var i in s.Installments)
                            foreach (var v in new[] { i.No, i.Due, Keao.Format(i.Amount), Keao.Format(i.Surcharge), Keao.Format(i.Balance), Keao.InstallmentStatus(s, i, fetched) })
                                t.Cell().Border(0.5f).Padding(2).Text(v).FontSize(7);
                        // The totals row sums Amount, Surcharge and Balance over all installments.
                        // It leaves the due-date and status cells blank so that exactly six cells
                        // are still emitted.
                        foreach (var v in new[] { "ΣΥΝΟΛΑ", "", Keao.Format(s.Installments.Sum(i => i.Amount)), Keao.Format(s.Installments.Sum(i => i.Surcharge)), Keao.Format(s.Installments.Sum(i => i.Balance)), "" })
                            t.Cell().Background(Smoke).Border(0.5f).Padding(2).Text(v).FontSize(7).Bold();
                    });
                });
            });
        }
    }
}
