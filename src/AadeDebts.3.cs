using HtmlAgilityPack;

namespace MyDataDocs.Core;

// Άντληση εκκρεμών οφειλών από το TAXISnet (www1.aade.gr).
public sealed class AadeDebtsClient : TaxisnetSession
{
    public AadeDebtsClient(HttpClient http) : base(http) { }

    /// <summary>
    /// Must run after a successful login. The cookie jar is rebuilt from the portal cookie names
    /// accepted below plus the two values set here. It replaces _jar only at the end, so the two
    /// requests above still send the full jar.
    /// </summary>
    internal async Task PrepareAsync(CancellationToken ct)
    {
        // Προστατευμένη αρχική σελίδα και σελίδα εισόδου, πριν από τις σελίδες οφειλών.
        await SendFollowAsync(new HttpRequestMessage(HttpMethod.Get,
            "https://www1.aade.gr/taxisnet/mytaxisnet/protected/home.htm"), ct);
        await SendFollowAsync(new HttpRequestMessage(HttpMethod.Get, EntryUrl), ct);
        // Μένουν μόνο τα cookies της πύλης, μαζί με δύο που ορίζουμε εμείς.
        var jar = _jar.Filter(n =>
            n.StartsWith("OAMAuthnCookie", StringComparison.Ordinal) ||
            n == "JSESSIONID" || n == "_WL_AUTHCOOKIE_JSESSIONID");
        jar.Set("www1.aade.gr", "OAMAuthnHintCookie", "1");
        jar.Set("www1.aade.gr", "gr.taxisnet.infrastructure.common.web.ActorRoleCookieResolver.ACTOR_ROLE",
            "SELF_SERVICE");
        _jar = jar;
    }

    private async Task<string> PageAsync(string url, CancellationToken ct)
    {
        var (page, html, _) = await SendFollowAsync(new HttpRequestMessage(HttpMethod.Get, url), ct);
        if (!page.IsSuccessStatusCode)
        {
            // This is the last path segment, used only in the message. For example,
            // ".../protected/displayDebtInfoAndPay.htm" gives "displayDebtInfoAndPay.htm".
            var page_name = url[(url.LastIndexOf('/') + 1)..];
            throw new DebtsException($"Η σελίδα οφειλών απάντησε HTTP {(int)page.StatusCode} ({page_name})");
        }
        return html;
    }

    // Οφειλές εκτός και εντός ρύθμισης. Για κάθε καθεστώς διαβάζεται η σελίδα οφειλών
    // και, όπου υπάρχει, η σελίδα με τον κωδικό πληρωμής κάθε οφειλής.
    public async Task<DebtsResult> FetchAsync(ClientInfo client,
                                              IProgress<(int pct, string msg)>? progress,
                                              CancellationToken ct)
    {
        progress?.Report((0, "Βήμα 1 από 3: Σύνδεση..."));
        // A failed login ends the whole fetch with DebtsException, so the caller never gets a
        // partial result.
        if (!await LoginAsync(client.TaxisUsername.Trim(), client.TaxisPassword.Trim(), ct))
        {
            throw new DebtsException(
                "Η άντληση σταμάτησε στην διαδικασία σύνδεσης. " +
                "Ελέγξτε την ορθότητα των στοιχείων σύνδεσης TAXIS.");
        }
        await PrepareAsync(ct);
        var result = new DebtsResult();

        // Unregulated debts are read before regulated ones. Progress reports go 0, 25, 60 and then
        // 100.
        foreach (var (pct, msg, url, regulated) in new (int, string, string, bool)[]
                 {
                     (25, "Βήμα 2 από 3: Άντληση στοιχείων εκτός ρύθμισης...",
                         "https://www1.aade.gr/taxisnet/info/protected/displayDebtInfoAndPay.htm", false),
                     (60, "Βήμα 3 από 3: Άντληση στοιχείων εντός ρύθμισης...",
                         "https://www1.aade.gr/taxisnet/info/protected/displayArrangementInfoAndPay.htm", true),
                 })
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report((pct, msg));
            var html = await PageAsync(url, ct);
            var page = AadeDebts.ParsePage(html, regulated, client.Afm);
            var labels = regulated ? AadeDebts.Reg.ToLabels : AadeDebts.Unreg.ToLabels;
            foreach (var (debt, cells) in page.Debts)
            {
                ct.ThrowIfCancellationRequested();
                // A null URL means the debt has no payment code page, and its PaymentCode is not
                // set here.
                string? code_url = AadeDebts.PaymentCodeUrl(cells, page.Fields, regulated);
                if (code_url != null)
                {
                    try
                    {
                        // Reusing html is fine because the debts page was already parsed into
                        // page.
                        html = await PageAsync(code_url, ct);
                        debt.PaymentCode = AadeDebts.ReadPaymentCode(html, labels);
                    }
                    catch (AadeApiException)
                    {
                        // Το έντυπο είναι προαιρετικό: η οφειλή χωρίς αυτό μένει
                        // αναγνώσιμη (και μη πληρώσιμη). Δεν ρίχνουμε όλη την άντληση.
                        debt.PaymentCode = "";
                    }
                }
            }
            // If both pages report the same summary key, the regulated page is read second and its
            // value wins.
            foreach (var (k, v) in page.Summary) result.Summary[k] = v;
            (regulated ? result.Regulated : result.Unregulated).AddRange(page.Debts.Select(d => d.Debt));
            // This keeps the AFM from the first page that reported one.
            result.Afm ??= page.Afm;
            result.Warnings.AddRange(page.Warnings);
        }
        progress?.Report((100, "Ολοκλήρωση..."));
        return result;
    }
}

public class AadeApiException : Exception
{
    public AadeApiException(string message, Exception? inner = null) : base(message, inner) { }
}

// base64url (RFC 4648 §5, χωρίς padding): χρειάζεται για τις παραμέτρους που στέλνει ο
// ιστότοπος και για την αποκωδικοποίηση του token.
public static class Base64Url
{
    public static string Encode(string text) => Encode(System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Padding is dropped and '+' and '/' are swapped. For example, "a" encodes to "YQ==" and is
    /// sent as "YQ".
    /// </summary>
    public static string Encode(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // Το Convert.FromBase64String δεν δέχεται base64url, γι' αυτό αντικαθιστούμε πρώτα τους χαρακτήρες.
    // Όσα '=' υπάρχουν ήδη αφαιρούνται, για να βγει σωστά το padding παρακάτω.
    public static string Decode(string s)
    {
        // A null input becomes an empty string, which decodes to "".
        string t = (s ?? "").Trim().Replace('-', '+').Replace('_', '/');
        t = t.TrimEnd('=');
        t += (t.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        // After the padding step, only a remainder of 1 can be left, for example 5 characters. No
        // base64 length can give that.
        if (t.Length % 4 == 1) throw new FormatException("Μη έγκυρο base64url");
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(t));
    }
}
