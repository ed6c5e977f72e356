/*
 * Covers the persistence and output helpers. JsonDataStore round-trips each data file, keeps a
 * .bak copy and refuses to overwrite a file it cannot read. FileLog masks values registered with a
 * Redactor and named secret fields. ReportZip collects existing month PDFs into a zip with
 * client/year paths, and DpapiProtector is checked on empty strings. Each test instance works in
 * its own temporary directory, deleted on Dispose.
 */
using System.IO.Compression;
using MyDataDocs.Core;

namespace MyDataDocs.Core.Tests;

public sealed class StoreAndLogTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("store").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void App_data_round_trips_through_the_json_files()
    {
        var paths = new AppPaths(_dir);
        var client = new ClientInfo { Name = "Αλφα ΑΕ", Afm = "094014201", TaxisUsername = "u", TaxisPassword = "p" };
        // The nested initializer sets Host and Security on the Email object that AppSettings
        // already holds.
        var settings = new AppSettings { Email = { Host = "smtp.example", Security = SmtpSecurity.StartTls } };
        settings.Templates.Add(new EmailTemplate { Id = "custom_1", Name = "Δικό μου", Custom = true, Subject = "Θ {Πελάτης}" });
        var debts = new DebtsData { Clients = { [client.Id] = new ClientDebts { Last = DebtsPdfTests.Debts(), Status = "ok" } } };
        var sent = new SentLog { Entries = { new SentEntry { ClientId = client.Id, Keys = ["monthly:2025-01"] } } };

        new JsonDataStore<List<ClientInfo>>(paths.ClientsFile).Save([client]);
        new JsonDataStore<AppSettings>(paths.SettingsFile).Save(settings);
        new JsonDataStore<DebtsData>(paths.DebtsFile).Save(debts);
        new JsonDataStore<SentLog>(paths.SentLogFile).Save(sent);

        Assert.Equal(Path.Combine(_dir, "clients.json"), paths.ClientsFile);
        var clients = new JsonDataStore<List<ClientInfo>>(paths.ClientsFile).Load();
        // The client's Id survives the round trip, and HasTaxis reads back true for a client saved
        // with both a username and a password.
        Assert.Equal((client.Id, "Αλφα ΑΕ", true), (clients[0].Id, clients[0].Name, clients[0].HasTaxis));
        var s = new JsonDataStore<AppSettings>(paths.SettingsFile).Load();
        // The loaded settings hold five templates in total, and Template finds the added custom
        // one by its Id.
        Assert.Equal((SmtpSecurity.StartTls, 5, "Θ {Πελάτης}"), (s.Email.Security, s.Templates.Count, s.Template("custom_1").Subject));
        var d = new JsonDataStore<DebtsData>(paths.DebtsFile).Load().Clients[client.Id].Last!;
        Assert.Equal((1834.5m, "RF2222", 2), (d.GrandTotal, d.Regulated[0].PaymentCode, d.Regulated[0].Installments.Count));
        Assert.True(new JsonDataStore<SentLog>(paths.SentLogFile).Load().WasSent(client.Id, "monthly:2025-01"));
    }

    [Fact]
    public void Save_keeps_a_bak_and_refuses_to_overwrite_an_unreadable_file()
    {
        var path = Path.Combine(_dir, "requests.json");
        var store = new JsonDataStore<RequestsData>(path);
        store.Save(new RequestsData());
        var first = File.ReadAllText(path);
        // The second Save first copies the previous file to ".bak", so the backup equals the first
        // content.
        store.Save(new RequestsData { Clients = { [Guid.NewGuid()] = new ClientRequests { Status = "ok" } } });
        Assert.Equal(first, File.ReadAllText(path + ".bak"));

        File.WriteAllText(path, "{ broken");
        // Unreadable JSON loads as an empty default instead of throwing.
        var loaded = store.Load();
        Assert.Empty(loaded.Clients);
        // Saving after that throws IOException and leaves the broken file untouched, so data that
        // failed to load is not replaced by an empty object.
        Assert.Throws<IOException>(() => store.Save(loaded));
        Assert.Equal("{ broken", File.ReadAllText(path));
    }

    [Fact]
    public void File_log_masks_registered_secrets_and_named_fields()
    {
        var redactor = new Redactor();
        // The registered one-letter "x" still appears unmasked in the output below.
        redactor.Register("abc", "abc123", "x", null);
        var path = Path.Combine(_dir, "logs", "log.txt");
        var log = new FileLog(path, redactor);

        log.Info("key abc123 then abc, password=hunter2; aade-user-id: alfa, x stays");
        log.Error("soap <wsse:Password>s3cr3t</wsse:Password></wsse:UsernameToken>", new InvalidOperationException("user_id=bob"));

        var text = File.ReadAllText(path);
        // "abc123" is masked whole rather than leaving "123" after a masked "abc". The values
        // after "password=" and "aade-user-id:" are masked as named fields.
        Assert.Contains("[INFO] key *** then ***, password=***; aade-user-id: ***, x stays", text);
        // The content of a wsse:Password element is masked. The exception's type and message
        // follow after " | ", with user_id masked there too.
        Assert.Contains("[ERROR] soap <wsse:Password>***</wsse:Password></wsse:UsernameToken> | InvalidOperationException: user_id=***", text);
        Assert.DoesNotContain("123", text);
    }

    [Fact]
    public void Zip_keeps_each_client_year_month_path_and_skips_missing_months()
    {
        var root = Path.Combine(_dir, "reports");
        // The slash in "Β/Γ" becomes "_" in the stored path, as the zip entry shows.
        foreach (var (name, ym) in new[] { ("Αλφα ΑΕ", new YearMonth(2024, 12)), ("Αλφα ΑΕ", new YearMonth(2025, 2)), ("Β/Γ", new YearMonth(2025, 1)) })
        {
            var p = ReportPaths.PdfPath(root, name, ym);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, "%PDF-1.4 " + name);
        }

        // "Κανείς" has no files. Of the nine client-month slots in Dec–Feb, only the three written
        // files are collected.
        var files = ReportZip.Collect(root, ["Αλφα ΑΕ", "Β/Γ", "Κανείς"], new YearMonth(2024, 12), new YearMonth(2025, 2));
        var zip = Path.Combine(_dir, "out", "reports.zip");
        Assert.Equal(3, ReportZip.Create(zip, root, files));

        using var archive = ZipFile.OpenRead(zip);
        // Entries are relative to the root with forward slashes, in the form
        // client/yyyy/MM_yyyy.pdf.
        Assert.Equal(["Αλφα ΑΕ/2024/12_2024.pdf", "Αλφα ΑΕ/2025/02_2025.pdf", "Β_Γ/2025/01_2025.pdf"],
            archive.Entries.Select(e => e.FullName));
    }

    [Fact]
    public void Dpapi_maps_empty_to_empty_without_calling_windows()
    {
        ISecretProtector protector = new DpapiProtector();
        // An empty string maps to an empty string in both directions.
        Assert.Equal(("", ""), (protector.Protect(""), protector.Unprotect("")));
    }
}
