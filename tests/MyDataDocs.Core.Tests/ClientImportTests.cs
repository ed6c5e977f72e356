/*
 * Tests the client import from Excel. Filled writes the app's own template through
 * ClientImport.CreateTemplate into a temporary folder and then puts rows under its header with
 * ClosedXML. The tests run Read, Validate, CountAfter and Apply on the result. Read turns cells
 * into ImportRow values with read warnings and errors, Validate sets Status, Action and Errors
 * against the existing clients, and Apply changes the client list in place.
 */
using ClosedXML.Excel;
using MyDataDocs.Core;

namespace MyDataDocs.Core.Tests;

public sealed class ClientImportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it with all its files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("import").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The app's own template with the given rows below its header.</summary>
    private string Filled(bool includeTaxis, bool includeKeao, params object[][] rows)
    {
        // A new GUID per file lets one test write several workbooks into the same folder.
        var path = Path.Combine(_dir, Guid.NewGuid() + ".xlsx");
        ClientImport.CreateTemplate(path, includeTaxis, includeKeao);
        using (var wb = new XLWorkbook(path))
        {
            var ws = wb.Worksheet(ClientImport.SheetName);
            // Row r goes to sheet row r + 2 and value c goes to column c + 1, because row 1 holds
            // the headers: the first value of the first row lands in A2.
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            // Saving inside the using block writes the filled sheet to disk before the path is
            // handed back.
            wb.Save();
        }
        return path;
    }

    [Fact]
    public void Template_with_two_clients_reads_back_and_validates()
    {
        // Only 094014201 passes the check-digit test, so the second row is flagged even though its
        // other fields are filled.
        var path = Filled(true, false,
            ["094014201", "Αλφα ΑΕ", "alfa", "key-1", "alfa-tx", "pass-1", "", "a@example.gr"],
            ["094014202", "Βήτα ΟΕ", "beta", "key-2", "beta-tx", "pass-2", "", ""]);

        var rows = ClientImport.Read(path);
        // With an empty list of existing clients, a valid row can only become an Add.
        ClientImport.Validate(rows, [], updateExisting: false);

        Assert.Equal(2, rows.Count);
        Assert.Equal(("094014201", "Αλφα ΑΕ", "pass-1"), (rows[0].Afm, rows[0].Name, rows[0].TaxisPassword));
        Assert.Equal(ImportStatus.Ok, rows[0].Status);
        Assert.Equal(ImportAction.Add, rows[0].Action);
        Assert.Equal(MyDataCheck.Pending, rows[0].MyDataCheck);
        Assert.Equal(ImportStatus.Error, rows[1].Status);
        Assert.Contains("λάθος ΑΦΜ (9 ψηφία με ψηφίο ελέγχου)", rows[1].Errors);
    }

    [Fact]
    public void Template_columns_follow_the_options()
    {
        // The plain template has only the five base columns; the full one has every entry of
        // ClientImport.Headers, and only it has the KEAO line on the instructions sheet.
        var plain = Filled(false, false);
        var full = Filled(true, true);
        using var a = new XLWorkbook(plain);
        using var b = new XLWorkbook(full);

        Assert.Equal(["ΑΦΜ", "Επωνυμία", "myDATA user_id", "Subscription Key", "Email"],
            a.Worksheet(ClientImport.SheetName).Row(1).CellsUsed().Select(c => c.GetString()));
        Assert.Equal(ClientImport.Headers, b.Worksheet(ClientImport.SheetName).Row(1).CellsUsed().Select(c => c.GetString()));
        Assert.DoesNotContain(a.Worksheet("Οδηγίες").CellsUsed(), c => c.GetString().StartsWith("TAXIS"));
        Assert.Contains(b.Worksheet("Οδηγίες").CellsUsed(), c => c.GetString().StartsWith("ΑΜΕ/ΑΜΚΑ: προαιρετικό"));
    }

    [Fact]
    public void Numeric_cells_are_padded_or_refused()
    {
        // The AFM is the number 94014201, which Read pads to 094014201 with a warning; a numeric
        // user_id or AME/AMKA is an error because leading zeros may be lost. The second row holds
        // only empty or blank cells and is dropped, so Assert.Single sees one row.
        var path = Filled(true, true,
            [94014201d, "Αλφα", 12345d, "key", "", " ", 1234567890d, ""],
            ["", "", "", "", "", "   ", "", ""]);

        var row = Assert.Single(ClientImport.Read(path));
        Assert.Equal("094014201", row.Afm);
        Assert.Contains("ο ΑΦΜ ήταν αριθμός στο Excel, συμπληρώθηκαν μηδενικά μπροστά", row.ReadWarnings);
        Assert.Equal(["η στήλη myDATA user_id πρέπει να είναι Κείμενο στο Excel (ο αριθμός μπορεί να έχασε μηδενικά)",
                      "η στήλη ΑΜΕ/ΑΜΚΑ πρέπει να είναι Κείμενο (πιθανός ΑΜΚΑ χωρίς το 0)"], row.ReadErrors);
        // Despite the error, the numeric AME keeps its digits as text.
        Assert.Equal("1234567890", row.Ame);

        // With readKeao false the KEAO column is not read, so its type error disappears.
        Assert.DoesNotContain(ClientImport.Read(path, readKeao: false)[0].ReadErrors, e => e.Contains("ΑΜΕ"));
    }

    [Fact]
    public void Validate_flags_duplicates_half_pairs_and_existing_clients()
    {
        // Rows 2 and 3 share an AFM and each names the other's row number; row 3's password is
        // only spaces and counts as missing. Row 4's AFM matches the existing client once that
        // client's spaces are trimmed.
        var rows = new List<ImportRow>
        {
            new() { RowNumber = 2, Afm = "094014201", Name = "Α", UserId = "u" },
            new() { RowNumber = 3, Afm = "094014201", Name = "Α2", TaxisUsername = "t", TaxisPassword = "  " },
            new() { RowNumber = 4, Afm = "090000045", Name = "Γ", TaxisUsername = "t", TaxisPassword = "p", AmeAmka = "12345678901" },
        };
        var existing = new List<ClientInfo> { new() { Afm = " 090000045 ", Name = "Γ παλιό" } };

        ClientImport.Validate(rows, existing, updateExisting: false);
        Assert.Equal(["ο ΑΦΜ υπάρχει και στις γραμμές 3", "myDATA: λείπει το Subscription Key"], rows[0].Errors);
        Assert.Equal(["ο ΑΦΜ υπάρχει και στις γραμμές 2", "TAXIS: λείπει ο κωδικός"], rows[1].Errors);
        // Without updateExisting, a row for an existing client is skipped with a warning and is
        // not imported.
        Assert.Equal((ImportAction.Skip, ImportStatus.Warning, false), (rows[2].Action, rows[2].Status, rows[2].WillImport));
        // Rows 2 and 3 have errors and row 4 is skipped, so the count after import stays at the
        // one existing client.
        Assert.Equal(1, ClientImport.CountAfter(rows, existing.Count));

        ClientImport.Validate(rows, existing, updateExisting: true);
        // With updateExisting the same row becomes an Update that points at the existing client's
        // Id, and it now carries two warnings.
        Assert.Equal((ImportAction.Update, existing[0].Id), (rows[2].Action, rows[2].ExistingId));
        Assert.Equal(2, rows[2].Warnings.Count);
    }

    [Fact]
    public void Apply_adds_new_clients_and_updates_only_filled_fields()
    {
        // Apply must keep the old value wherever the row's cell is empty: user_id and email stay,
        // while the name and the TAXIS fields change.
        var old = new ClientInfo { Afm = "090000045", Name = "Γ", UserId = "old-u", SubscriptionKey = "old-k", Emails = "old@x.gr" };
        var clients = new List<ClientInfo> { old };
        var rows = new List<ImportRow>
        {
            new() { RowNumber = 2, Afm = "094014201", Name = "Νέος", UserId = "u", SubscriptionKey = "k", AmeAmka = "12345678901", Email = "a@b.gr; bad" },
            new() { RowNumber = 3, Afm = "090000045", Name = "Γ ΕΠΕ", TaxisUsername = "t", TaxisPassword = "p" },
        };
        ClientImport.Validate(rows, clients, updateExisting: true);

        // One row is added and one existing client is updated.
        Assert.Equal((1, 1), ClientImport.Apply(rows, clients));
        Assert.Equal(("Γ ΕΠΕ", "old-u", "t", "p", "old@x.gr"), (old.Name, old.UserId, old.TaxisUsername, old.TaxisPassword, old.Emails));
        var added = clients[1];
        Assert.Equal(("Νέος", "12345678901", "", "a@b.gr"), (added.Name, added.Amka, added.Ame, added.Emails));
    }
}
