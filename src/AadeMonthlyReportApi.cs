using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MyDataDocs.Core;

// Download of the ΑΑΔΕ monthly reports (Μηνιαία Ενημέρωση) straight from the ΑΑΔΕ
// Taxisnet web app, with the same authenticated session the browser uses — no captcha.
//
// Calls the web app's own endpoints
// (https://www1.aade.gr/saadeapps3/MonthlyReport/webresources/monthlyreport/…),
// each one preceded by a one-time token from getToken, sent as the Authorization header:
//   getuserdata  : empty body → <result>{base64url JSON}</result> → {"afm": "<user's AFM>"}
//   getEtos      : {"p1":afm,"p2":afm} (body = base64url JSON) → <result>{base64url JSON array}</result>
//   getPrintPDF  : {"p1":afm,"p2":"<year>","p3":<month>} → raw PDF bytes
public sealed class AadeMonthlyReportApi : TaxisnetSession
{
    public const string ReportsUrl = "https://www1.aade.gr/saadeapps3/MonthlyReport/";
    private const string Api = ReportsUrl + "webresources/monthlyreport/";

    public AadeMonthlyReportApi(HttpClient http) : base(http) { }

    // The logged-in user's AFM, as reported by the portal itself (no input needed).
    public string? Afm { get; private set; }

    // Opens the reports app (app cookies) and reads the logged-in user's AFM (getuserdata).
    public async Task<string> OpenReportsAsync(CancellationToken ct)
    {
        // The reports app is opened first to get its cookies, before any webresources call.
        await SendFollowAsync(new HttpRequestMessage(HttpMethod.Get, ReportsUrl), ct);
        // getuserdata is the one call posted with an empty body rather than a base64url JSON body.
        var req = new HttpRequestMessage(HttpMethod.Post, Api + "getuserdata") { Content = new ByteArrayContent(Array.Empty<byte>()) };
        using var doc = JsonDocument.Parse(Base64Url.Decode(ReadResult(await SendApiAsync(req, ct))));
        // ToString accepts the AFM whether the JSON holds it as a string or a number.
        string afm = doc.RootElement.TryGetProperty("afm", out var a) ? a.ToString().Trim() : "";
        if (afm.Length == 0) throw new AadeApiException("Η ΑΑΔΕ δεν έστειλε ΑΦΜ χρήστη");
        Afm = afm;
        return afm;
    }

    // Year → months with an available report (apiCaller.getEtos): {etos, m1 … m12}, flag "1" = available.
    public async Task<Dictionary<int, HashSet<int>>> GetAvailabilityAsync(CancellationToken ct)
    {
        // Afm is set only by OpenReportsAsync, so calling this earlier throws.
        var afm = Afm ?? throw new InvalidOperationException("Πρώτα OpenReportsAsync");
        var req = JsonPost("getEtos", $"{{\"p1\":\"{afm}\",\"p2\":\"{afm}\"}}");
        return ParseAvailability(Base64Url.Decode(ReadResult(await SendApiAsync(req, ct))));
    }

    // apiCaller.getPrintPDF(afm, "<year>", month).
    public async Task<byte[]> GetPdfAsync(int year, int month, CancellationToken ct)
    {
        var afm = Afm ?? throw new InvalidOperationException("Πρώτα OpenReportsAsync");
        // The year is sent as a JSON string and the month as a number, in the same form as the
        // portal's own call.
        var req = JsonPost("getPrintPDF", $"{{\"p1\":\"{afm}\",\"p2\":\"{year}\",\"p3\":{month}}}");
        var bytes = await SendApiBytesAsync(req, ct);
        if (!IsPdf(bytes)) throw new AadeApiException("Δεν ήρθε PDF από την ΑΑΔΕ");
        return bytes;
    }

    /// <summary>
    /// More than 4 bytes are required. A non-PDF reply with HTTP 200, such as an HTML page, fails
    /// here and GetPdfAsync turns it into AadeApiException.
    /// </summary>
    public static bool IsPdf(byte[] b)
        => b.Length > 4 && b[0] == 0x25 && b[1] == 0x50 && b[2] == 0x44 && b[3] == 0x46; // %PDF

    // <result …>…</result> with any namespace prefix: parsed as XML first, regex as fallback
    public static string ReadResult(string xml)
    {
        try
        {
            // The first element named result is taken, whatever its namespace or depth. Non-XML
            // input, or XML with no result element, falls through to the regex.
            var el = XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "result");
            if (el != null) return el.Value.Trim();
        }
        catch (System.Xml.XmlException) { }
        // The regex captures only text with no '<' inside the element.
        var m = Regex.Match(xml ?? "", "<(?:\\w+:)?result[^>]*>([^<]*)</(?:\\w+:)?result>", RegexOptions.IgnoreCase);
        if (m.Success) return m.Groups[1].Value.Trim();
        throw new AadeApiException("Μη αναμενόμενη απάντηση από την ΑΑΔΕ (λείπει το result)");
    }

    public static string ParseToken(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // The token is the first property value, whatever its name. A root that is not an object
        // leaves an Undefined value, and that ends in AadeApiException.
        var v = (doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.EnumerateObject().Select(p => p.Value).FirstOrDefault() : default);
        string? t = v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Undefined ? null : v.ToString();
        if (string.IsNullOrWhiteSpace(t)) throw new AadeApiException("Η ΑΑΔΕ δεν έδωσε token");
        // Quotes are stripped because the decoded token may itself be a JSON string.
        return Base64Url.Decode(t).Replace("\"", "");          // e.g. 58fa8a58-c366-4736-7476-531440a0d0db
    }

    // The decoded getEtos result is a JSON array (e.g. [{"etos":"2026","m1":1,"m2":1,…}, …]).
    // If the same array comes wrapped up as a JSON string (double-encoded), it is unwrapped first.
    public static Dictionary<int, HashSet<int>> ParseAvailability(string decoded)
    {
        string s = decoded.Trim();
        if (s.StartsWith('"'))                       // "[{\"etos\":\"2026\",\"m1\":1,…}]"
        {
            try { s = JsonSerializer.Deserialize<string>(s) ?? ""; }
            catch (JsonException) { s = s.Replace("\"[", "[").Replace("]\"", "]").Replace("\\\"", "\""); }
        }                                            // [{"etos":"2026","m1":1,"m2":1,…},{"etos":"2025","m1":0,"m2":1,…}]
        var result = new Dictionary<int, HashSet<int>>();
        // Empty text or a root that is not an array gives an empty map, not an error.
        if (s.Length == 0) return result;
        using var doc = JsonDocument.Parse(s);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;
        foreach (var row in doc.RootElement.EnumerateArray())
        {
            // Rows without a parsable etos are skipped. The etos may be "2026" or 2026.
            if (!row.TryGetProperty("etos", out var e) || !int.TryParse(e.ToString(), out int year)) continue;
            // Rows for the same year add into one month set.
            var months = result.TryGetValue(year, out var h) ? h : result[year] = new HashSet<int>();
            for (int m = 1; m <= 12; m++)
                if (row.TryGetProperty("m" + m, out var f) && f.ToString().Trim() == "1") months.Add(m);
        }
        return result;
    }

    // Latest available month of the newest year; none if that year is before 2022 or
    // has no report yet.
    public static YearMonth? Latest(Dictionary<int, HashSet<int>> availability)
    {
        if (availability.Count == 0) return null;
        // Only the newest year is considered. For example, {2025: 1–12, 2026: none} gives null,
        // not 2025-12.
        int year = availability.Keys.Max();
        return year >= 2022 && availability[year].Count > 0
            ? new YearMonth(year, availability[year].Max()) : null;
    }

    private HttpRequestMessage JsonPost(string action, string json)
    {
        // The body is the base64url text of the JSON, even though the content type says JSON.
        var content = new StringContent(Base64Url.Encode(json), Encoding.UTF8);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json;charset=utf-8");
        return new HttpRequestMessage(HttpMethod.Post, Api + action) { Content = content };
    }

    private async Task<string> GetTokenAsync(CancellationToken ct)
    {
        // The token itself is fetched without a token, through SendFollowAsync directly.
        var (r, body, _) = await SendFollowAsync(new HttpRequestMessage(HttpMethod.Get, Api + "getToken"), ct);
        if (!r.IsSuccessStatusCode)
            throw new AadeApiException($"Η ΑΑΔΕ δεν έδωσε token (HTTP {(int)r.StatusCode})");
        try { return ParseToken(body); }
        catch (Exception ex) when (ex is JsonException or FormatException)
        { throw new AadeApiException("Η ΑΑΔΕ δεν έδωσε token (η συνεδρία ίσως έληξε)", ex); }
    }

    private async Task<string> SendApiAsync(HttpRequestMessage req, CancellationToken ct)
        => Encoding.UTF8.GetString(await SendApiBytesAsync(req, ct));

    private async Task<byte[]> SendApiBytesAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // A fresh one-time token for every call
        var token = await GetTokenAsync(ct);
        // The raw token has no scheme such as "Bearer", so it is added without header validation.
        req.Headers.TryAddWithoutValidation("Authorization", token);
        var (r, _, bytes) = await SendFollowAsync(req, ct);
        if (!r.IsSuccessStatusCode)
            throw new AadeApiException($"Η ΑΑΔΕ απάντησε με σφάλμα (HTTP {(int)r.StatusCode})");
        return bytes;
    }
}
