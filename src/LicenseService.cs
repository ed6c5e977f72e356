using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MyDataDocs.Core;

/// <summary>
/// Τα δεδομένα της άδειας. Η μορφή είναι <c>MYDATADOCS-LICENSE-1</c>.
/// <code>
/// {"V":1,"Id":"IT-2026-0001","Holder":"Όνομα/Επωνυμία",
///  "Afm":"…","Email":"…","Modules":["mydata","aade"],"MaxClients":50,
///  "Machine":"XXXX-XXXX-XXXX-XXXX","Issued":"2026-06-01","Expires":"2027-05-31"}
/// </code>
/// </summary>
public sealed class LicenseInfo
{
    public int V { get; set; }
    public string Id { get; set; } = "";
    public string Holder { get; set; } = "";
    public string Afm { get; set; } = "";
    public string Email { get; set; } = "";

    /// <summary>Πακέτα/ενότητες: <see cref="Core.Modules.MyData"/>, <see cref="Core.Modules.Aade"/>, <see cref="Core.Modules.Pdf"/>.</summary>
    public List<string> Modules { get; set; } = [];

    /// <summary>Μέγιστος αριθμός πελατών.</summary>
    public int MaxClients { get; set; }

    public string Machine { get; set; } = "";
    public string Issued { get; set; } = "";
    public string Expires { get; set; } = "";

    /// <summary>
    /// Ordinal, case-sensitive match against the names in Modules, so "MyData" would not grant
    /// "mydata".
    /// </summary>
    public bool Has(string module) => Modules.Contains(module);

    /// <summary>Ref (συμβολοσειρά)</summary>
    private string _ref = "";

    public string Ref
    {
        get => _ref;
        // A JSON null for Ref becomes "", so Ref is never null.
        set => _ref = value ?? "";
    }

    /// <summary>Ημερομηνία λήξης ως DateTime (InvariantCulture)</summary>
    public DateTime ExpiresDate => DateTime.ParseExact(Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Τα πακέτα σε ανθρώπινη μορφή για την οθόνη.</summary>
    public string ModulesText => string.Join(" + ", Modules.Select(m => m == "mydata" ? "myDATA, Μηνιαία & Αιτήματα" :
                                                                      m == "aade" ? "Οφειλές ΑΑΔΕ & ΚΕΑΟ" :
                                                                      m == "pdf" ? "myDATA (PDF)" : m));
}

public enum LicenseState { Missing, Invalid, WrongMachine, Expired, Valid }

/// <summary>
/// Η κατάσταση της άδειας μετά τον έλεγχο.
/// </summary>
public sealed record LicenseCheck(LicenseState State, LicenseInfo? Info, string Message)
{
    /// <summary>True μόνο αν η άδεια είναι εγκατεστημένη, υπογεγραμμένη, έγκυρη και δεν έχει λήξει.</summary>
    public bool Ok => State == LicenseState.Valid;

    /// <summary>Ημέρες που απομένουν ως την λήξη (αρνητικό αν ήδη έληξε).</summary>
    public int DaysLeft(DateTime today) => Info is null ? 0 : (int)(Info.ExpiresDate.Date - today.Date).TotalDays;
}

/// <summary>
/// Άδειες με ECDSA P-256 και υπογραφή DER.
/// </summary>
public sealed class LicenseService
{
    /// <summary>Κεφαλίδα του αρχείου άδειας</summary>
    public const string Header = "MYDATADOCS-LICENSE-1";

    /// <summary>Δημόσιο κλειδί της εφαρμογής (SPKI base64).</summary>
    public const string ProductionPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEVHxpvznYFEGEQgWVwLHNabshUKpr09LsxWZERAqTn74f+aI85EA4ubew+j2v2IyTCcMdPv6/GT5lJWEX5Z25rw==";

    private readonly byte[] _publicKey;
    private readonly string _machine;
    private readonly Func<DateTime> _today;

    public LicenseService(string machineCode, string? publicKeyBase64 = null, Func<DateTime>? today = null)
    {
        _machine = machineCode;
        // A null key selects ProductionPublicKey. A key that is not valid base64 throws here, when
        // the service is constructed.
        _publicKey = Convert.FromBase64String(publicKeyBase64 ?? ProductionPublicKey);
        // The clock can be injected. By default it is the local date, so expiry follows this
        // computer's clock.
        _today = today ?? (() => DateTime.Today);
    }

    /// <summary>Ο κωδικός του παρόντος μηχανήματος.</summary>
    public string MachineCode => _machine;

    /// <summary>
    /// Κωδικός μηχανήματος 16 χαρακτήρων (XXXX-XXXX-XXXX-XXXX) από το device id.
    /// </summary>
    public static string MachineCodeFrom(string machineId)
    {
        // Trimming and lowercasing make the code independent of case and surrounding spaces in the
        // device id. Changing the prefix or this normalisation changes every machine code, and
        // licences already issued then fail with WrongMachine.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("MyDataDocs|machine|v1|" + machineId.Trim().ToLowerInvariant()));
        // SHA-256 gives 32 bytes, which is 256 bits and 51 Base32 characters. Only the first 16
        // characters (80 bits) are kept.
        string b32 = Base32(hash).Substring(0, 16);
        return $"{b32.Substring(0, 4)}-{b32.Substring(4, 4)}-{b32.Substring(8, 4)}-{b32.Substring(12, 4)}";
    }

    private static string Base32(byte[] data)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var sb = new StringBuilder();
        int value = 0, bits = 0;
        foreach (byte b in data)
        {
            // Bits shifted out at the top are never read, because at most 12 unread bits are left
            // after each inner loop.
            value = (value << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(alphabet[(value >> (bits - 5)) & 0x1F]);
                bits -= 5;
            }
        }
        // Fewer than 5 trailing bits are dropped and no padding is added. For 32 bytes the last
        // bit is lost.
        return sb.ToString();
    }

    /// <summary>Base64 ή base64url, με ή χωρίς padding.</summary>
    private static byte[] FromB64Url(string s)
    {
        string b64 = s.Trim().Replace('-', '+').Replace('_', '/');
        // Padding brings the length to a multiple of 4: 10 characters get "==", 11 get "=", and 12
        // get none. Input that is already padded is unchanged.
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Έλεγχος περιεχομένου άδειας: μορφή, υπογραφή, μηχάνημα, ημερομηνία. Η μέθοδος δεν ρίχνει
    /// ποτέ exception για «λάθος άδεια» — επιστρέφει την κατάσταση με ελληνικό μήνυμα.
    /// </summary>
    public LicenseCheck Check(string? text)
    {
        var NoFile = new LicenseCheck(LicenseState.Missing, null, "Δεν υπάρχει άδεια χρήσης σε αυτόν τον υπολογιστή.");
        if (string.IsNullOrWhiteSpace(text)) return NoFile;

        // Removing '\r' accepts CRLF files. Blank lines and surrounding spaces are skipped, and
        // lines after the third are ignored.
        string[] lines = text.Replace("\r", "")
                             .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length < 3 || lines[0] != Header)
            return new LicenseCheck(LicenseState.Invalid, null, "Το αρχείο δεν είναι άδεια MyDataDocs.");

        byte[] payload, signature;
        try { payload = FromB64Url(lines[1]); signature = FromB64Url(lines[2]); }
        catch (FormatException) { return new LicenseCheck(LicenseState.Invalid, null, "Το αρχείο άδειας είναι κατεστραμμένο."); }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(_publicKey, out _);
        // The signature is checked over the raw payload bytes before any JSON is read. It must be
        // a DER sequence, so a raw 64-byte r||s signature fails even with the right key.
        if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            return new LicenseCheck(LicenseState.Invalid, null, "Η άδεια δεν είναι έγκυρη (η υπογραφή δεν ταιριάζει).");

        LicenseInfo? info;
        // Property names match regardless of case. Malformed JSON is reported as Invalid rather
        // than thrown.
        try { info = JsonSerializer.Deserialize<LicenseInfo>(payload, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (JsonException) { info = null; }
        // Parsing Expires here guarantees that ExpiresDate, which uses ParseExact, cannot throw in
        // the checks below.
        if (info is null || info.V != 1 || !DateTime.TryParseExact(info.Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expires))
            return new LicenseCheck(LicenseState.Invalid, null, "Η άδεια δεν διαβάζεται (άγνωστη μορφή).");

        // The machine check comes before the expiry check. A licence for another computer reports
        // WrongMachine even when it has also expired.
        if (!string.Equals(info.Machine, _machine, StringComparison.OrdinalIgnoreCase))
            return new LicenseCheck(LicenseState.WrongMachine, info,
                $"Η άδεια έχει εκδοθεί για άλλον υπολογιστή ({info.Machine}). Ο κωδικός αυτού του υπολογιστή είναι {_machine}.");

        // Only dates are compared. The licence is still Valid on the Expires day itself and
        // Expired from the next day.
        if (_today().Date > info.ExpiresDate.Date)
            return new LicenseCheck(LicenseState.Expired, info,
                $"Η άδεια έληξε στις {info.ExpiresDate:dd/MM/yyyy}. Επικοινώνησε με το ORBIS SOFT για ανανέωση.");

        return new LicenseCheck(LicenseState.Valid, info,
            $"Άδεια: {info.Holder} · {info.ModulesText} · λήγει {info.ExpiresDate:dd/MM/yyyy}");
    }
}

/// <summary>Τα στοιχεία που χρειάζονται για άδεια — <see cref="Subject"/> και <see cref="Body"/> είναι έτοιμα προς αποστολή με το mail client.</summary>
public sealed record LicenseRequest(string MachineCode, string Office, string Afm, string Email, string Phone, string Package, string AppVersion, string Product = "MyDataDocs", string HolderLabel = "Επωνυμία γραφείου", string Partner = "")
{
    /// <summary>Κανονικοποιεί τον κωδικό συνεργάτη (χωρίς κενά, με κεφαλαία).</summary>
    public static string NormalizePartner(string? code) => (code ?? "").Trim().ToUpperInvariant() is { } c && c.Length > 0 ? c : "";

    /// <summary>Κενός κωδικός ή 2–20 λατινικά/ψηφία/παύλες.</summary>
    public static bool IsValidPartner(string? code) =>
        code is { Length: 0 } || Regex.IsMatch(code!, @"^[A-Z0-9][A-Z0-9\-]{1,19}$");

    public const string To = "info@orbis-soft.example";

    /// <summary>Πακέτα για το MyDataDocs Lite (1 εταιρεία).</summary>
    public static readonly string[] LitePackages =
    [
        "Δοκιμή 14 ημερών",
        "MyDataDocs Business (1 εταιρεία, 100 € + ΦΠΑ/έτος)",
        "Ανανέωση υπάρχουσας άδειας",
    ];

    /// <summary>Πακέτα ανά αριθμό πελατών.</summary>
    public static readonly string[] Packages =
    [
        "Δοκιμή 14 ημερών",
        "Έως 20 πελάτες (120 € + ΦΠΑ/έτος)",
        "Έως 50 πελάτες (150 € + ΦΠΑ/έτος)",
        "51 πελάτες και πάνω (180 € + ΦΠΑ/έτος)",
        "Ανανέωση υπάρχουσας άδειας",
    ];

    /// <summary>Το ελληνικό θέμα μηνύματος </summary>
    public string Subject => $"{Product} αίτημα άδειας {MachineCode}";

    /// <summary>Το ελληνικό περιεχόμενο μηνύματος </summary>
    public string Body =>
        $"Καλησπέρα,\n\nΠαρακαλώ για άδεια {Product}.\n\n" +
        $"Κωδικός υπολογιστή: {MachineCode}\n{HolderLabel}: {Office.Trim()}\n" +
        $"ΑΦΜ: {Afm.Trim()}\n" +
        $"Email: {Email.Trim()}\n" +
        $"Τηλέφωνο: {Phone.Trim()}\n" +
        $"Πακέτο: {Package}\n" +
        $"{(NormalizePartner(Partner).Length > 0 ? "Κωδικός συνεργάτη: " + NormalizePartner(Partner) + "\n" : "")}" +
        $"Εφαρμογή: {Product} {AppVersion}\n\nΕυχαριστώ!";

    /// <summary>Τι λείπει ή είναι λάθος στο αίτημα· κενό αν όλα είναι σωστά.</summary>
    public string Problems()
    {
        var issues = new List<string>();
        if (Office.Trim().Length < 3) issues.Add("επωνυμία");
        if (!AfmNameResolver.IsValidGreekAfm(Afm.Trim())) issues.Add("σωστός ΑΦΜ (9 ψηφία)");
        if (!Regex.IsMatch(Email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) issues.Add("email");
        // Normalising first lets lowercase or space-padded codes pass. An empty code is accepted.
        if (!IsValidPartner(NormalizePartner(Partner))) issues.Add("σωστός κωδικός συνεργάτη (λατινικά/ψηφία, π.χ. PARTNER01)");
        // An empty string means the request is complete. Otherwise every problem is listed in one
        // message.
        return issues.Count == 0 ? "" : "Συμπλήρωσε: " + string.Join(", ", issues) + ".";
    }

    /// <summary>URI mailto με όλα τα στοιχεία του αιτήματος.</summary>
    public string MailtoUri => $"mailto:{To}?subject={Uri.EscapeDataString(Subject)}&body={Uri.EscapeDataString(Body)}";
}
