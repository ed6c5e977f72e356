using System.Net;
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
        await SendFollowAsync(new HttpRequestMessage(HttpMethod.Get, AadeDebts.Home), ct);
        await SendFollowAsync(new HttpRequestMessage(HttpMethod.Get, LoginEntryUrl), ct);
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
            var pageName = url[(url.LastIndexOf('/') + 1)..];
            throw new DebtsException($"Η σελίδα οφειλών απάντησε HTTP {(int)page.StatusCode} ({pageName})");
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
            throw new DebtsException(AadeDebts.MsgLogin);
        }
        await PrepareAsync(ct);
        var result = new DebtsResult();

        // Unregulated debts are read before regulated ones. Progress reports go 0, 25, 60 and then
        // 100.
        foreach (var (pct, msg, url, regulated) in new (int, string, string, bool)[]
                 {
                     (25, "Βήμα 2 από 3: Άντληση στοιχείων εκτός ρύθμισης...", AadeDebts.UrlUnregulated, false),
                     (60, "Βήμα 3 από 3: Άντληση στοιχείων εντός ρύθμισης...", AadeDebts.UrlRegulated, true),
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
                string? codeUrl = AadeDebts.PaymentCodeUrl(cells, page.Fields, regulated);
                if (codeUrl != null)
                {
                    try
                    {
                        // Reusing html is fine because the debts page was already parsed into
                        // page.
                        html = await PageAsync(codeUrl, ct);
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
            (regulated ? result.Regulated : result.Unregulated).AddRange(page.Debts.Select(d => d.Item));
            // This keeps the AFM from the first page that reported one.
            result.Afm ??= page.Afm;
            result.Warnings.AddRange(page.Warnings);
        }
        progress?.Report((100, "Ολοκλήρωση..."));
        return result;
    }
}

/// <summary>
/// A TAXISnet (GSIS) session: the sign-in, its cookies and the redirects between the AADE apps.
/// The caller's HttpClient must follow no redirects and keep no cookies itself
/// (AllowAutoRedirect = false, UseCookies = false): this class does both, so every cookie of the
/// session, the sign-in's included, stays in its own jar.
/// </summary>
public abstract class TaxisnetSession
{
    /// <summary>More hops than this means a loop between the sign-in and the app.</summary>
    private const int MaxHops = 20;

    private readonly HttpClient _http;
    protected CookieJar _jar = new();

    protected TaxisnetSession(HttpClient http) => _http = http;

    /// <summary>The page opened to sign in; the app behind it sends the browser to GSIS.</summary>
    protected virtual string LoginEntryUrl => AadeDebts.Home;

    /// <summary>
    /// Sends the request with the jar's cookies and follows its redirects: GET after 301/302/303,
    /// the same request after 307/308. Returns the final response with its body as text and bytes.
    /// </summary>
    protected async Task<(HttpResponseMessage Response, string Body, byte[] Bytes)> SendFollowAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        var req = request;
        for (int hop = 0; ; hop++)
        {
            var uri = req.RequestUri!;
            req.Headers.Remove("Cookie");
            var cookies = _jar.Header(uri);
            if (cookies.Length > 0) req.Headers.TryAddWithoutValidation("Cookie", cookies);
            HttpResponseMessage resp;
            try { resp = await _http.SendAsync(req, ct); }
            catch (HttpRequestException e) { throw new AadeApiException("Δεν έγινε σύνδεση με την ΑΑΔΕ: " + e.Message, e); }
            catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
            { throw new AadeApiException("Η ΑΑΔΕ δεν απάντησε εγκαίρως.", e); }
            if (resp.Headers.TryGetValues("Set-Cookie", out var set))
                foreach (var c in set) _jar.Store(uri, c);

            int code = (int)resp.StatusCode;
            if (code is 301 or 302 or 303 or 307 or 308 && resp.Headers.Location is { } location)
            {
                if (hop >= MaxHops) throw new AadeApiException("Η ΑΑΔΕ έστειλε πάρα πολλές ανακατευθύνσεις.");
                bool same = code is 307 or 308;
                var next = new HttpRequestMessage(same ? req.Method : HttpMethod.Get, new Uri(uri, location));
                if (same) next.Content = req.Content;
                foreach (var h in req.Headers) next.Headers.TryAddWithoutValidation(h.Key, h.Value);
                resp.Dispose();
                req = next;
                continue;
            }
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            return (resp, await resp.Content.ReadAsStringAsync(ct), bytes);
        }
    }

    /// <summary>
    /// TAXISnet sign-in through GSIS. False when the sign-in form comes back (wrong credentials);
    /// true otherwise, also when the GSIS session still lasts and no form is shown.
    /// </summary>
    public async Task<bool> LoginAsync(string username, string password, CancellationToken ct)
    {
        var (resp, html, _) = await SendFollowAsync(new HttpRequestMessage(HttpMethod.Get, LoginEntryUrl), ct);
        var form = LoginForm(html);
        if (form is null) return true;
        var fields = new List<KeyValuePair<string, string>>();
        foreach (var input in form.Descendants("input"))
        {
            var name = input.GetAttributeValue("name", "");
            if (name.Length == 0 || name is "j_username" or "j_password") continue;
            fields.Add(new(name, WebUtility.HtmlDecode(input.GetAttributeValue("value", ""))));
        }
        fields.Add(new("j_username", username));
        fields.Add(new("j_password", password));
        var action = new Uri(resp.RequestMessage?.RequestUri ?? new Uri(LoginEntryUrl),
            WebUtility.HtmlDecode(form.GetAttributeValue("action", "")));
        var (_, after, _) = await SendFollowAsync(
            new HttpRequestMessage(HttpMethod.Post, action) { Content = new FormUrlEncodedContent(fields) }, ct);
        return LoginForm(after) is null;
    }

    /// <summary>The form that holds the j_password field, if the page is a sign-in page.</summary>
    private static HtmlNode? LoginForm(string html)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        return doc.DocumentNode.Descendants("form")
            .FirstOrDefault(f => f.Descendants("input").Any(i => i.GetAttributeValue("name", "") == "j_password"));
    }
}

/// <summary>The session's cookies, kept apart from HttpClient so a jar can be filtered or replaced.</summary>
public sealed class CookieJar
{
    private readonly CookieContainer _cookies = new();

    /// <summary>A new jar with only the cookies whose names pass.</summary>
    public CookieJar Filter(Func<string, bool> keep)
    {
        var jar = new CookieJar();
        foreach (Cookie c in _cookies.GetAllCookies())
            if (keep(c.Name)) jar._cookies.Add(c);
        return jar;
    }

    public void Set(string domain, string name, string value) => _cookies.Add(new Cookie(name, value, "/", domain));

    /// <summary>The Cookie header for a request to uri; empty when no cookie goes there.</summary>
    internal string Header(Uri uri) => _cookies.GetCookieHeader(uri);

    /// <summary>One Set-Cookie of a response from uri. A cookie the container refuses is dropped.</summary>
    internal void Store(Uri uri, string setCookie)
    {
        try { _cookies.SetCookies(uri, setCookie); }
        catch (CookieException) { }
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
