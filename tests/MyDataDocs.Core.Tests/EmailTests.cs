/*
 * Tests EmailComposer, EmailTemplates and Mailer.Build without sending anything. The drafts come
 * from the fixed results in DebtsPdfTests with chosen items marked new. A SentLog records, through
 * each mail's LogKeys, which items earlier mails covered, so a later "only new" mail leaves those
 * items out and is null when nothing is left. The last test turns a draft into a MimeMessage and
 * checks the sender, recipients, blind copy and attachments.
 */
using MimeKit;
using MyDataDocs.Core;

namespace MyDataDocs.Core.Tests;

public sealed class EmailTests
{
    /// <summary>
    /// The address list mixes separators, repeats one address in another case and ends with an
    /// invalid word. The composer must split it, drop the case-only repeat and keep the first
    /// spelling, which leaves two recipients.
    /// </summary>
    private static readonly ClientInfo Client = new() { Name = "Αλφα ΑΕ", Afm = "094014201", Emails = "a@alfa.gr; B@alfa.gr, a@ALFA.gr nope" };
    private static readonly AppSettings Settings = new()
    {
        Email = { FromName = "Λογιστικό Γραφείο", FromEmail = "office@example.gr", Signature = "Μαρία" },
    };

    /// <summary>AADE debts with the unregulated one new, and KEAO with its charge new.</summary>
    private static (DebtsResult Aade, KeaoResult Keao) NewDebts()
    {
        var aade = DebtsPdfTests.Debts();
        aade.Unregulated[0].IsNew = true;
        var keao = DebtsPdfTests.Keao();
        keao.Items[0].IsNew = true;
        return (aade, keao);
    }

    [Fact]
    public void New_debts_mail_lists_only_what_was_not_sent_and_is_null_after()
    {
        var (aade, keao) = NewDebts();
        var log = new SentLog();
        // Logging a mail whose key covers the KEAO charge marks it as already sent, so the next
        // mail leaves out the whole KEAO part.
        var keaoMail = new OutgoingEmail { ClientId = Client.Id, LogKeys = [EmailComposer.LogKey(keao.Items[0])] };
        log.Add(keaoMail);

        // The empty attachment path is dropped, so only debts.pdf is attached.
        var mail = EmailComposer.Debts(Settings, Client, aade, keao, ["debts.pdf", ""], onlyNew: true, log)!;

        Assert.Equal("Νέες οφειλές στην ΑΑΔΕ — Αλφα ΑΕ", mail.Subject);
        Assert.Equal(["a@alfa.gr", "B@alfa.gr"], mail.To);
        Assert.Contains("• ΦΠΑ 2024 — 1.234,50 €, Τ.Ο. RF1111\n", mail.Body);
        Assert.DoesNotContain("ΚΕΑΟ", mail.Body);
        Assert.EndsWith("Ευχαριστώ!\nΜαρία", mail.Body);
        // Only the new unregulated debt's key, built from its payment code, is recorded; the
        // regulated debt is not new and the KEAO charge was already sent.
        Assert.Equal(["debt:TO:RF1111"], mail.LogKeys);
        Assert.Equal(["debts.pdf"], mail.Attachments);

        log.Add(mail);
        // Once this mail is logged too, no new item is left unsent, and the composer returns null
        // instead of an empty mail.
        Assert.Null(EmailComposer.Debts(Settings, Client, aade, keao, [], onlyNew: true, log));
    }

    [Fact]
    public void Overview_lists_every_debt_with_the_total_of_both_sources()
    {
        var (aade, keao) = NewDebts();
        var mail = EmailComposer.Debts(Settings, Client, aade, keao, [], onlyNew: false, new SentLog())!;

        Assert.Equal($"Οι οφειλές σας στην ΑΑΔΕ — {aade.FetchedAt:dd/MM/yyyy}", mail.Subject);
        // The combined total is the AADE 1834.50 plus 550 from KEAO, giving 2384.50.
        Assert.Contains("Σύνολο εντός και εκτός ρύθμισης: 2.384,50 €.", mail.Body);
        Assert.Contains("• Ρύθμιση 24 δόσεων — 600,00 €, λήξη 28/02/2025, Τ.Ο. RF2222 (σε ρύθμιση)", mail.Body);
        Assert.Contains("• ΚΕΑΟ ΙΚΑ — ΑΠΔ-1223 — 450,00 €, Τ.Ο. KEAO-777", mail.Body);
        // The overview records keys for every listed item, here four.
        Assert.Equal(4, mail.LogKeys.Count);
        Assert.Equal("Εικόνα οφειλών", mail.Kind);
    }

    [Fact]
    public void Monthly_request_answer_and_a_custom_template()
    {
        var settings = new AppSettings { Email = { FromName = "Γραφείο" } };
        // Placeholders in braces are filled from the client and the debts; the last call below
        // picks this template by its Id.
        settings.Templates.Add(new EmailTemplate { Id = "custom_ab", Subject = "Προς {Πελάτης} ({ΑΦΜ})", Body = "{Λίστα}{Απάντηση}" });

        var monthly = EmailComposer.Monthly(settings, Client, new YearMonth(2025, 3), "03_2025.pdf")!;
        Assert.Equal("Μηνιαία Ενημέρωση Φορολογικού Λογαριασμού — 03/2025", monthly.Subject);
        // The monthly key carries the month as 2025-03.
        Assert.Equal(["monthly:2025-03"], monthly.LogKeys);
        Assert.Equal(["03_2025.pdf"], monthly.Attachments);
        Assert.EndsWith("για 03/2025.\n\nΓραφείο", monthly.Body);

        var answer = EmailComposer.RequestAnswer(settings, Client,
            new AadeRequest { CaseNumber = "Α-17", Subject = "Βεβαίωση", Status = "Απαντημένο" });
        Assert.Equal("Απάντηση ΑΑΔΕ στο αίτημα Α-17", answer.Subject);
        Assert.Contains("στο αίτημα Α-17 (Βεβαίωση):\n\nΑπαντημένο\n", answer.Body);
        // The request key joins the case number and the status, so a new status on the same case
        // gives a new key.
        Assert.Equal(["req:Α-17:Απαντημένο"], answer.LogKeys);

        var (aade, _) = NewDebts();
        var custom = EmailComposer.Debts(settings, Client, aade, null, [], onlyNew: false, new SentLog(), "custom_ab")!;
        Assert.Equal(("Προς Αλφα ΑΕ (094014201)", "custom_ab"), (custom.Subject, custom.TemplateId));
        // The template body starts with the list placeholder and the answer placeholder is empty
        // here, so the body begins with the first bullet.
        Assert.StartsWith("• ΦΠΑ 2024", custom.Body);
    }

    [Fact]
    public void Fill_clears_known_fields_left_without_a_value()
    {
        // Known placeholders without a value become empty, which leaves two spaces where the total
        // was; an unknown name such as {Foo} stays as written.
        Assert.Equal("Α  {Foo}", EmailTemplates.Fill("{Πελάτης} {Σύνολο} {Foo}", new Dictionary<string, string> { ["Πελάτης"] = "Α" }));
        // Addresses are split on semicolons, commas, spaces and line breaks. The case-only repeat,
        // the one with nothing before @ and the one without a dot in its domain are dropped.
        Assert.Equal(["x@y.gr", "z@w.com"], Mailer.ParseAddresses("x@y.gr;\n X@Y.gr, @y.gr a@b z@w.com"));
    }

    [Fact]
    public void Build_sets_sender_recipients_copy_and_existing_attachments()
    {
        // A real temporary file is attached and the missing path is skipped; the finally block
        // deletes the file even when an assert fails.
        var file = Path.GetTempFileName();
        try
        {
            var mail = new OutgoingEmail { To = ["a@alfa.gr", "b@alfa.gr"], Subject = "Θ", Body = "Σώμα", Attachments = [file, "/no/such.pdf"] };
            var m = Mailer.Build(Settings.Email, mail);

            Assert.Equal("\"Λογιστικό Γραφείο\" <office@example.gr>", m.From.ToString());
            Assert.Equal(["a@alfa.gr", "b@alfa.gr"], m.To.Mailboxes.Select(a => a.Address));
            // These settings leave BccMe unset and the sender still gets a blind copy; the last
            // line sets BccMe false and the copy disappears.
            Assert.Equal("office@example.gr", Assert.Single(m.Bcc.Mailboxes).Address);
            Assert.Equal(("Θ", "Σώμα"), (m.Subject, m.TextBody));
            Assert.Equal(Path.GetFileName(file), Assert.Single(m.Attachments.OfType<MimePart>()).FileName);

            Assert.Empty(Mailer.Build(new EmailSettings { FromEmail = "o@x.gr", BccMe = false }, mail).Bcc);
        }
        finally { File.Delete(file); }
    }
}
