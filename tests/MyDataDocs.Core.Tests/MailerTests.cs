/*
 * Sends composed mails through Mailer.SendAsync over MailKit to a StubSmtp server that starts
 * before each test and is disposed after it, along with a temporary folder. Drafts builds three
 * drafts: a debts mail with a saved PDF, a monthly mail with a small file, and a request answer.
 * The tests check that the selected mails share one session, that a bad address fails only its own
 * mail, and that a wrong password throws before anything is sent. Sent mails are then logged and
 * stored to show the debts mail is not composed again.
 */
using MailKit.Security;
using MimeKit;
using MyDataDocs.Core;
using MyDataDocs.Stubs;

namespace MyDataDocs.Core.Tests;

/// <summary>Job 10, sending: Mailer.SendAsync with MailKit against the stand-in SMTP server.</summary>
public sealed class MailerTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mail").FullName;
    /// <summary>
    /// This is set in InitializeAsync, which xUnit runs before each test, so it is not null while a
    /// test runs.
    /// </summary>
    private StubSmtp _smtp = null!;

    public Task InitializeAsync()
    {
        _smtp = StubSmtp.Start(new SmtpAccount { User = "office@example.gr", Password = "Smtp#2025" });
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _smtp.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// SslOnConnect uses the server's SSL port and StartTls the other port; the password can be
    /// changed to test a refused login.
    /// </summary>
    private AppSettings Settings(SmtpSecurity security, string password = "Smtp#2025") => new()
    {
        Email = new EmailSettings
        {
            Host = "localhost", Port = security == SmtpSecurity.SslOnConnect ? _smtp.SslPort : _smtp.StartTlsPort, Security = security,
            User = "office@example.gr", Password = password, FromName = "Γραφείο", FromEmail = "office@example.gr", Signature = "Μαρία",
        },
    };

    private static readonly ClientInfo Alfa = new() { Name = "Αλφα ΑΕ", Afm = "094014201", Emails = "a@alfa.gr, b@alfa.gr" };
    private static readonly ClientInfo Vita = new() { Name = "Βήτα", Afm = "800123456", Emails = "v@vita.gr" };

    private List<OutgoingEmail> Drafts(AppSettings s)
    {
        var debts = DebtsPdfTests.Debts();
        debts.Unregulated[0].IsNew = true;
        var pdf = Path.Combine(_dir, DebtsPdf.FileName(Alfa, debts));
        DebtsPdf.Save(debts, Alfa, pdf);
        var monthlyPdf = Path.Combine(_dir, "03_2025.pdf");
        // The monthly attachment only has to exist as a file; its content is not a real PDF.
        File.WriteAllText(monthlyPdf, "%PDF-1.4 μηνιαία");
        return
        [
            EmailComposer.Debts(s, Alfa, debts, pdf, onlyNew: true, new SentLog())!,
            EmailComposer.Monthly(s, Vita, new YearMonth(2025, 3), monthlyPdf)!,
            EmailComposer.RequestAnswer(s, Vita, new AadeRequest { CaseNumber = "Α-17", Subject = "Βεβαίωση", AnswerText = "Εγκρίθηκε." }),
        ];
    }

    /// <summary>
    /// Parses the raw bytes the server received back into a MIME message.
    /// </summary>
    private MimeMessage Received(int i) => MimeMessage.Load(new MemoryStream(_smtp.Received[i].Data));

    [Theory]
    [InlineData(SmtpSecurity.SslOnConnect)]
    [InlineData(SmtpSecurity.StartTls)]
    public async Task Selected_mails_go_over_one_connection_and_are_logged_as_sent(SmtpSecurity security)
    {
        var s = Settings(security);
        var drafts = Drafts(s);
        // The request answer is deselected, so only the first two drafts are sent.
        drafts[2].Selected = false;
        var progress = new Recorder<string>();

        var (sent, errors) = await Mailer.SendAsync(s.Email, drafts, progress, default);

        Assert.Empty(errors);
        Assert.Equal(drafts[..2], sent);
        Assert.Equal(["Αποστολή σε Αλφα ΑΕ…", "Αποστολή σε Βήτα…"], progress.Items);
        // Two mails in one SMTP session show the connection is reused across mails.
        Assert.Equal((2, 1), (_smtp.Received.Count, _smtp.Sessions));
        // The sender appears among the envelope recipients because of the blind copy.
        Assert.Equal(["a@alfa.gr", "b@alfa.gr", "office@example.gr"], _smtp.Received[0].To);
        var debts = Received(0);
        Assert.Equal(("Νέες οφειλές στην ΑΑΔΕ — Αλφα ΑΕ", "office@example.gr"), (debts.Subject, debts.From.Mailboxes.Single().Address));
        Assert.Contains("• ΦΠΑ 2024 — 1.234,50 €, Τ.Ο. RF1111", debts.TextBody);
        var pdf = Assert.Single(debts.Attachments.OfType<MimePart>());
        Assert.Equal(DebtsPdf.FileName(Alfa, DebtsPdfTests.Debts()), pdf.FileName);
        Assert.Equal("Μηνιαία Ενημέρωση Φορολογικού Λογαριασμού — 03/2025", Received(1).Subject);

        // Logging the sent drafts, saving the log to JSON and loading it back must still block the
        // same new debt, so log keys survive a save and load.
        var log = new SentLog();
        foreach (var e in sent) log.Add(e);
        var store = new JsonDataStore<SentLog>(Path.Combine(_dir, "sent.json"));
        store.Save(log);
        var again = DebtsPdfTests.Debts();
        again.Unregulated[0].IsNew = true;
        Assert.Null(EmailComposer.Debts(s, Alfa, again, null, onlyNew: true, store.Load()));
    }

    [Fact]
    public async Task An_address_that_does_not_parse_fails_only_its_own_mail()
    {
        var s = Settings(SmtpSecurity.StartTls);
        var drafts = Drafts(s);
        // Only the monthly mail's address is broken; the other two still go, and the error starts
        // with that client's name.
        drafts[1].To = ["not an address"];

        var (sent, errors) = await Mailer.SendAsync(s.Email, drafts, null, default);

        Assert.Equal([drafts[0], drafts[2]], sent);
        Assert.StartsWith("Βήτα: ", Assert.Single(errors));
        // The request answer is the second mail the server received, because the broken mail never
        // reached it.
        Assert.Equal("Απάντηση ΑΑΔΕ στο αίτημα Α-17", Received(1).Subject);
    }

    [Fact]
    public async Task A_wrong_password_is_refused_before_any_mail()
    {
        var s = Settings(SmtpSecurity.SslOnConnect, "wrong");

        // Authentication fails before the first mail, and Friendly turns the exception into the
        // login message.
        var e = await Assert.ThrowsAsync<AuthenticationException>(() => Mailer.SendAsync(s.Email, Drafts(s), null, default));

        Assert.StartsWith("Λάθος χρήστης ή κωδικός email.", Mailer.Friendly(e));
        Assert.Empty(_smtp.Received);
    }
}
