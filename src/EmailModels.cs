/*
 * Holds the shared SMTP settings and message templates, and turns client data into ready emails.
 * EmailComposer gathers the values for one client, OutgoingEmail.Apply fills the chosen template
 * through EmailTemplates.Fill, and Mailer builds MIME messages and sends the selected ones over a
 * single SMTP connection. Values must be set on an OutgoingEmail before Apply, because Subject and
 * Body are filled once from them. Each draft carries LogKeys, and when debt drafts are built in
 * new-only mode, SentLog.WasSent is checked against these keys so that already logged debts are
 * left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace MyDataDocs.Core;

/// <summary>TLS from the first byte (465) or upgraded with STARTTLS (587).</summary>
public enum SmtpSecurity { SslOnConnect, StartTls }

/// <summary>
/// Ρυθμίσεις αποστολής email. Μία για ΟΛΟΥΣ τους πελάτες.
/// </summary>
public sealed class EmailSettings
{
    public string Host { get; set; } = "";            // smtp.gmail.com
    /// <summary>
    /// Port and Security are separate settings and the port is never checked against the mode, so
    /// both must be set to match.
    /// </summary>
    public int Port { get; set; } = 465;              // 465 = SSL, 587 = STARTTLS
    public SmtpSecurity Security { get; set; } = SmtpSecurity.SslOnConnect;
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string FromName { get; set; } = "";
    public string FromEmail { get; set; } = "";
    /// <summary>Κρυφή κοινοποίηση στον αποστολέα — να μαθαίνει τι έφυγε σε ποιον.</summary>
    public bool BccMe { get; set; } = true;
    public string Signature { get; set; } = "";

    /// <summary>
    /// Only the host and the sender address are required; an empty User makes SendAsync skip
    /// authentication, so Password may stay empty.
    /// </summary>
    public bool IsConfigured => Host.Length > 0 && FromEmail.Length > 0;

    /// <summary>Gmail: smtp.gmail.com / 465 / SSL / λογαριασμός Google + «κωδικός εφαρμογής».</summary>
    public static EmailSettings Gmail(string email) => new()
    {
        Host = "smtp.gmail.com", Port = 465, Security = SmtpSecurity.SslOnConnect,
        User = email, FromEmail = email,
    };
}

/// <summary>
/// Πρότυπο email: θέμα και σώμα με μεταβλητές {Πεδίο}. Ελληνικά για τον πελάτη.
/// </summary>
public sealed class EmailTemplate
{
    /// <summary>
    /// Built-in templates use one of the EmailTemplates constants as Id; user templates get theirs
    /// from NewId.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>false = built-in· true = φτιαγμένο/αντιγραμμένο από τον χρήστη.</summary>
    public bool Custom { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
}

public static class EmailTemplates
{
    /// <summary>
    /// Ids of the built-in templates; EmailComposer passes them to s.Template to pick the template
    /// for each kind of email.
    /// </summary>
    public const string DebtsNew = "debts_new";
    public const string DebtsAll = "debts_all";
    public const string Monthly = "monthly";
    public const string RequestAnswer = "request_answer";

    /// <summary>Μεταβλητές που αντικαθίστανται κατά την αποστολή.</summary>
    public static readonly string[] Fields =
        ["{Πελάτης}", "{ΑΦΜ}", "{Σύνολο}", "{Λίστα}", "{Περίοδος}", "{Αίτημα}", "{Θέμα}", "{Απάντηση}", "{Λογιστής}"];

    /// <summary>
    /// Builds a new list on each call, so editing the returned templates does not alter later
    /// defaults.
    /// </summary>
    public static List<EmailTemplate> Defaults() =>
    [
        new()
        {
            Id = DebtsNew, Name = "Νέες οφειλές ΑΑΔΕ",
            Subject = "Νέες οφειλές στην ΑΑΔΕ — {Πελάτης}",
            Body = """
                Καλησπέρα!

                Στο TAXISnet εμφανίστηκαν νέες οφειλές:

                {Λίστα}

                Πληρώνονται από το e-banking με την ταυτότητα οφειλής (Τ.Ο.). Το αναλυτικό είναι στο συνημμένο PDF.

                Ευχαριστώ!
                {Λογιστής}
                """,
        },
        new()
        {
            Id = DebtsAll, Name = "Εικόνα οφειλών ΑΑΔΕ",
            Subject = "Οι οφειλές σας στην ΑΑΔΕ — {Περίοδος}",
            Body = """
                Καλημέρα!

                Σας στέλνω την εικόνα των οφειλών σας στην ΑΑΔΕ. Σύνολο εντός και εκτός ρύθμισης: {Σύνολο}.

                {Λίστα}

                Το αναλυτικό είναι στο συνημμένο PDF.

                {Λογιστής}
                """,
        },
        new()
        {
            Id = Monthly, Name = "Μηνιαία Ενημέρωση",
            Subject = "Μηνιαία Ενημέρωση Φορολογικού Λογαριασμού — {Περίοδος}",
            Body = """
                Καλημέρα!

                Συνημμένη η Μηνιαία Ενημέρωση του Φορολογικού σας Λογαριασμού για {Περίοδος}.

                {Λογιστής}
                """,
        },
        new()
        {
            Id = RequestAnswer, Name = "Απάντηση ΑΑΔΕ σε αίτημα",
            Subject = "Απάντηση ΑΑΔΕ στο αίτημα {Αίτημα}",
            Body = """
                Καλησπέρα!

                Η ΑΑΔΕ απάντησε στο αίτημα {Αίτημα} ({Θέμα}):

                {Απάντηση}

                {Λογιστής}
                """,
        },
    ];

    /// <summary>Αντικαθιστά τα {Πεδία}. Ό,τι δεν παρέχεται καθαρίζει.</summary>
    public static string Fill(string text, IReadOnlyDictionary<string, string> values)
    {
        // A null text becomes empty; keys in values are given without braces and wrapped here, so
        // the key "Πελάτης" replaces "{Πελάτης}", and a null value becomes empty.
        var s = new System.Text.StringBuilder(text ?? "");
        foreach (var (key, val) in values) s.Replace("{" + key + "}", val ?? "");
        // Any known field still left after the supplied values, such as {Αίτημα} in a debts email,
        // is removed; placeholders not listed in Fields stay as typed.
        foreach (var f in Fields) s.Replace(f, "");
        return s.ToString();
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens; the first 8 follow the "custom_" prefix,
    /// making a 15-character id.
    /// </summary>
    public static string NewId() => "custom_" + Guid.NewGuid().ToString("N")[..8];
}

/// <summary>Ένα email προς έναν πελάτη: θέμα, σώμα, παραλήπτες, συνημμένα.</summary>
public sealed class OutgoingEmail
{
    public Guid ClientId { get; set; }
    public string ClientName { get; set; } = "";
    public List<string> To { get; set; } = [];
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>
    /// Fills from Values as they are at this moment, so Values must be set first; later changes to
    /// Values do not update Subject or Body.
    /// </summary>
    public void Apply(EmailTemplate t) { TemplateId = t.Id; Subject = EmailTemplates.Fill(t.Subject, Values); Body = EmailTemplates.Fill(t.Body, Values); }
    public List<string> Attachments { get; set; } = [];
    /// <summary>Κλειδιά που καταγράφονται ως απεσταλμένα μετά την αποστολή.</summary>
    public List<string> LogKeys { get; set; } = [];
    /// <summary>Για την οθόνη: «Νέες οφειλές» / «Εικόνα οφειλών» / «Μηνιαία Ενημέρωση» / «Απάντηση ΑΑΔΕ».</summary>
    public string Kind { get; set; } = "";
    /// <summary>
    /// Drafts start selected; SendAsync sends only those still selected.
    /// </summary>
    public bool Selected { get; set; } = true;
    /// <summary>
    /// Keys without braces, as Fill expects.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = [];
    /// <summary>Το πρότυπο που εφαρμόστηκε.</summary>
    public string TemplateId { get; set; } = "";
}

/// <summary>Αποστολή email με MailKit.</summary>
public static class Mailer
{
    public static List<string> ParseAddresses(string? text) =>
        (text ?? "").Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => x.Contains('@') && x.IndexOf('@') > 0 && x.LastIndexOf('.') > x.IndexOf('@'))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

    public static MimeKit.MimeMessage Build(EmailSettings s, OutgoingEmail e)
    {
        var m = new MimeKit.MimeMessage();
        // Without a FromName, the sender address doubles as the display name.
        m.From.Add(new MimeKit.MailboxAddress(
            s.FromName.Length > 0 ? s.FromName : s.FromEmail, s.FromEmail));
        foreach (var to in e.To) m.To.Add(MimeKit.MailboxAddress.Parse(to));
        // The copy to the sender goes as Bcc, so recipients do not see it.
        if (s.BccMe) m.Bcc.Add(new MimeKit.MailboxAddress(s.FromName, s.FromEmail));
        m.Subject = e.Subject;

        var b = new MimeKit.BodyBuilder { TextBody = e.Body };
        // Paths that do not exist are skipped, so the message still goes out without them.
        foreach (var f in e.Attachments.Where(File.Exists))
            b.Attachments.Add(f);
        m.Body = b.ToMessageBody();
        return m;
    }

    /// <summary>
    /// Στέλνει όλα τα επιλεγμένα σε μία σύνδεση. Επιστρέφει αυτά που πήγαν και τα λάθη.
    /// </summary>
    public static async Task<(List<OutgoingEmail> Sent, List<string> Errors)> SendAsync(
        EmailSettings s, IEnumerable<OutgoingEmail> emails, IProgress<string>? progress, CancellationToken ct)
    {
        var sent = new List<OutgoingEmail>();
        var errors = new List<string>();

        // One connection serves every message; a failure to connect or authenticate throws before
        // any message is sent, so no result lists are returned.
        using var smtp = new MailKit.Net.Smtp.SmtpClient();
        // Timeout is in milliseconds, so this is 60 seconds per operation.
        smtp.Timeout = 60_000;
        await smtp.ConnectAsync(s.Host, s.Port,
            s.Security == SmtpSecurity.SslOnConnect ? MailKit.Security.SecureSocketOptions.SslOnConnect
                                                    : MailKit.Security.SecureSocketOptions.StartTls, ct);
        // An empty user means the server is used without logging in.
        if (s.User.Length > 0)
            await smtp.AuthenticateAsync(s.User, s.Password, ct);

        foreach (var e in emails.Where(x => x.Selected))
        {
            // Cancellation is checked between messages and, unlike send errors, stops the whole
            // batch by throwing.
            ct.ThrowIfCancellationRequested();
            progress?.Report("Αποστολή σε " + e.ClientName + "…");
            try
            {
                await smtp.SendAsync(Build(s, e), ct);
                sent.Add(e);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed message is recorded with the client's name and the loop moves on, so
                // one bad address does not block the rest.
                errors.Add(e.ClientName + ": " + ex.Message);
            }
        }
        // Reached only when the loop ends without throwing; otherwise the using declaration
        // disposes the client without a polite disconnect.
        await smtp.DisconnectAsync(true, ct);
        return (sent, errors);
    }

    /// <summary>Κατανοητά μηνύματα αντί για stack trace.</summary>
    public static string Friendly(Exception ex) => ex switch
    {
        MailKit.Security.AuthenticationException =>
            "Λάθος χρήστης ή κωδικός email. Στο Gmail χρειάζεται «κωδικός εφαρμογής», όχι ο κανονικός κωδικός.",
        MailKit.Security.SslHandshakeException =>
            "Πρόβλημα ασφαλούς σύνδεσης (SSL). Δοκίμασε θύρα 587 με STARTTLS ή 465 με SSL.",
        SocketException =>
            "Δεν βρέθηκε ο server email ή η θύρα είναι κλειστή.",
        _ => ex.Message,
    };
}

/// <summary>Κατασκευάζει πρόχειρα email για οφειλές, μηνιαία ενημέρωση και απαντήσεις αιτημάτων.</summary>
public static class EmailComposer
{
    /// <summary>
    /// The signature, when set, fills the {Λογιστής} field; otherwise the sender's display name is
    /// used.
    /// </summary>
    private static string Accountant(AppSettings s) =>
        s.Email.Signature.Length > 0 ? s.Email.Signature : s.Email.FromName;

    /// <summary>
    /// Optional parts are added only when present; an item with empty Title, Due and PaymentCode
    /// that is not regulated yields just "• Οφειλή — " followed by the formatted amount.
    /// </summary>
    public static string DebtLine(DebtItem d) =>
        "• " + (d.Title.Length > 0 ? d.Title : "Οφειλή")
        + " — " + AadeDebts.Fmt(d.Amount)
        + (d.Due.Length > 0 ? ", λήξη " + d.Due : "")
        + (d.PaymentCode.Length > 0 ? ", Τ.Ο. " + d.PaymentCode : "")
        + (d.Regulated ? " (σε ρύθμιση)" : "");

    /// <summary>«Έχει ξαναφύγει» για μία οφειλή — ίδιο κλειδί παντού.</summary>
    public static string LogKey(DebtItem d) =>
        "debt:" + (d.Source == "ΚΕΑΟ" ? KeaoResult.KeyOf(d) : d.Key);

    /// <summary>Email οφειλών ενός πελάτη. <paramref name="onlyNew"/> μόνο τα καινούρια.</summary>
    public static OutgoingEmail? Debts(AppSettings s, ClientInfo c,
        DebtsResult? r, string? pdfPath, bool onlyNew, SentLog log) =>
        Debts(s, c, r, null, pdfPath is null ? [] : [pdfPath], onlyNew, log, null);

    /// <summary>Ως άνω, με ΚΕΑΟ και πολλαπλά PDF. Μία επιστολή ανά πελάτη.</summary>
    public static OutgoingEmail? Debts(AppSettings s, ClientInfo c, DebtsResult? aade,
        KeaoResult? keao, IEnumerable<string> pdfs,
        bool onlyNew, SentLog log, string? templateId = null)
    {
        // AADE items come first, then KEAO; either result may be null and then adds nothing.
        var all = (aade?.All ?? Enumerable.Empty<DebtItem>())
            .Concat(keao?.Items ?? Enumerable.Empty<DebtItem>()).ToList();
        // In new-only mode a debt is listed when it is flagged new and its log key is not yet
        // recorded as sent for this client; otherwise every debt is listed.
        var listed = onlyNew
            ? all.Where(d => d.IsNew && !log.WasSent(c.Id, LogKey(d))).ToList()
            : all;
        // New-only mode gives no draft when nothing is new; the full picture always yields a
        // draft, even when there are no debts.
        if (onlyNew && listed.Count == 0) return null;

        // The total is the overall AADE plus KEAO total, not the sum of the listed lines, so a
        // new-only email still shows the whole amount.
        decimal total = (aade?.GrandTotal ?? 0m) + (keao?.Total ?? 0m);
        // An explicit templateId wins over the choice by mode.
        var t = s.Template(templateId ?? (onlyNew ? EmailTemplates.DebtsNew : EmailTemplates.DebtsAll));
        var values = new Dictionary<string, string>
        {
            ["Πελάτης"] = c.Name,
            ["ΑΦΜ"] = c.Afm,
            ["Σύνολο"] = AadeDebts.Fmt(total),
            ["Λίστα"] = listed.Count == 0 ? "Δεν υπάρχουν οφειλές." : string.Join("\n", listed.Select(DebtLine)),
            ["Περίοδος"] = (aade?.FetchedAt ?? keao?.FetchedAt ?? DateTime.Now).ToString("dd/MM/yyyy"),
            ["Λογιστής"] = Accountant(s),
        };
        // Empty PDF paths are dropped, and the log keys are exactly those of the listed debts.
        var msg = new OutgoingEmail
        {
            ClientId = c.Id, ClientName = c.Name, To = Mailer.ParseAddresses(c.Emails), Values = values,
            Attachments = pdfs.Where(p => !string.IsNullOrEmpty(p)).ToList(),
            LogKeys = listed.Select(LogKey).ToList(),
            Kind = onlyNew ? "Νέες οφειλές" : "Εικόνα οφειλών",
        };
        msg.Apply(t);
        return msg;
    }

    /// <summary>
    /// The log key holds the year and a two-digit month, so month 3 gives "-03"; the PDF path is
    /// attached as given, and Mailer.Build skips it if the file is missing.
    /// </summary>
    public static OutgoingEmail? Monthly(AppSettings s, ClientInfo c, YearMonth ym, string pdfPath)
    {
        var t = s.Template(EmailTemplates.Monthly);
        var values = new Dictionary<string, string>
        {
            ["Πελάτης"] = c.Name,
            ["ΑΦΜ"] = c.Afm,
            ["Περίοδος"] = ym.ToString(),
            ["Λογιστής"] = Accountant(s),
        };
        var msg = new OutgoingEmail
        {
            ClientId = c.Id, ClientName = c.Name, To = Mailer.ParseAddresses(c.Emails),
            Values = values,
            Attachments = [pdfPath], LogKeys = [$"monthly:{ym.Year}-{ym.Month:00}"], Kind = "Μηνιαία Ενημέρωση",
        };
        msg.Apply(t);
        return msg;
    }

    public static OutgoingEmail RequestAnswer(AppSettings s, ClientInfo c, AadeRequest r)
    {
        var t = s.Template(EmailTemplates.RequestAnswer);
        // The answer falls back to the request status when the answer text is empty.
        var values = new Dictionary<string, string>
        {
            ["Πελάτης"] = c.Name,
            ["ΑΦΜ"] = c.Afm,
            ["Αίτημα"] = r.CaseNumber,
            ["Θέμα"] = r.Subject,
            ["Απάντηση"] = r.AnswerText.Length > 0 ? r.AnswerText : r.Status,
            ["Λογιστής"] = Accountant(s),
        };
        // The key joins case number and status, so a new status on the same case gives a new key;
        // this email has no attachments.
        var msg = new OutgoingEmail
        {
            ClientId = c.Id, ClientName = c.Name, To = Mailer.ParseAddresses(c.Emails), Values = values,
            LogKeys = ["req:" + r.CaseNumber + ":" + r.Status],
            Kind = "Απάντηση ΑΑΔΕ",
        };
        msg.Apply(t);
        return msg;
    }
}
