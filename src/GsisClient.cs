using System.Net.Http.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MyDataDocs.Core;

/// <summary>
/// AFM lookup against the ΓΓΠΣ/ΑΑΔΕ public registry service. It returns the registered
/// name for a given AFM and authenticates with the caller's username and password.
///
/// The service speaks SOAP 1.2 + WS-Security UsernameToken. We therefore build the
/// envelope by hand and parse the soap:Text fault string defensively.
/// </summary>
public sealed class GsisClient
{
    public const string Endpoint = "https://www1.gsis.gr/wsaade/RgWsPublic2/RgWsPublic2";
    public const string NsService = "http://rgwspublic2/RgWsPublic2Service";
    public const string NsTypes = "http://rgwspublic2/RgWsPublic2";
    /// <summary>
    /// SOAP 1.2 carries the operation as the action parameter of Content-Type. GetNameAsync builds
    /// that parameter from this constant.
    /// </summary>
    public const string Action = NsService + ":rgWsPublic2AfmMethod";

    private const string NsSoap12 = "http://www.w3.org/2003/05/soap-envelope";
    private const string NsWsse =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

    private readonly HttpClient _http;
    private readonly string _user;
    private readonly string _pass;

    public GsisClient(HttpClient http, string username, string password)
    {
        _http = http;
        // Only the username is trimmed. The password is sent exactly as given, surrounding spaces
        // included.
        _user = username.Trim();
        _pass = password;
    }

    /// <summary>
    /// Every interpolated value goes through SecurityElement.Escape, so &amp;, &lt;, &gt;, quotes
    /// and apostrophes in credentials or AFMs cannot break the XML. afmBy defaults to empty, which
    /// still emits an empty afm_called_by element.
    /// </summary>
    internal static string BuildEnvelope(string user, string pass, string afmFor, string afmBy = "")
    {
        // Fixed prefixes so the body shape matches what the service expects.
        string E(string s) => System.Security.SecurityElement.Escape(s) ?? "";
        return
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            $"<env:Envelope xmlns:env=\"{NsSoap12}\" xmlns:ns2=\"{NsService}\" xmlns:ns1=\"{NsTypes}\" xmlns:wsse=\"{NsWsse}\">" +
                "<env:Header>" +
                    "<wsse:Security>" +
                        "<wsse:UsernameToken>" +
                            $"<wsse:Username>{E(user)}</wsse:Username>" +
                            $"<wsse:Password>{E(pass)}</wsse:Password>" +
                        "</wsse:UsernameToken>" +
                    "</wsse:Security>" +
                "</env:Header>" +
                "<env:Body>" +
                    "<ns2:rgWsPublic2AfmMethod>" +
                        "<ns2:INPUT_REC>" +
                            $"<ns1:afm_called_by>{E(afmBy)}</ns1:afm_called_by>" +
                            $"<ns1:afm_called_for>{E(afmFor)}</ns1:afm_called_for>" +
                        "</ns2:INPUT_REC>" +
                    "</ns2:rgWsPublic2AfmMethod>" +
                "</env:Body>" +
            "</env:Envelope>";
    }

    /// <summary>Parse the registered name out of the SOAP body, or throw GsisException with the service's own message.</summary>
    internal static string? ParseName(string xml)
    {
        XElement root;
        // A body that starts with '<' but is not well-formed XML becomes a GsisException, with the
        // XmlException as its inner exception.
        try { root = XElement.Parse(xml); }
        catch (XmlException ex)
        { throw new GsisException("Η ΓΓΠΣ έστειλε απάντηση που δεν διαβάζεται.", null, ex); }

        // SOAP fault → the service's own error string (soap:Text carries it).
        var fault = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
        if (fault is not null)
        {
            // Matching by local name finds a SOAP 1.2 Text or a SOAP 1.1 faultstring, whatever
            // prefix the response uses.
            var detail = fault.Descendants()
                .FirstOrDefault(e => e.Name.LocalName is "Text" or "faultstring")?.Value.Trim();
            throw new GsisException("Σφάλμα ΓΓΠΣ: " + (string.IsNullOrEmpty(detail) ? "άγνωστο" : detail), "FAULT");
        }

        // Semantic error inside the payload (error_code/error_descr).
        var ec = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "error_code")?.Value.Trim();
        // An empty or whitespace-only error_code element counts as no error.
        if (!string.IsNullOrEmpty(ec))
        {
            var descr = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "error_descr")?.Value.Trim();
            // Falls back to the bare code only when there is no error_descr element at all.
            throw new GsisException("ΓΓΠΣ: " + (descr ?? ec), ec);
        }

        // Success: basic_rec/onomasia is the registered name.
        var rec = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "basic_rec");
        var name = rec?.Elements().FirstOrDefault(e => e.Name.LocalName == "onomasia")?.Value.Trim();
        // A missing or blank onomasia yields null, never an empty string.
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>One AFM lookup. Null → no name on record; throws GsisException on a fault.</summary>
    public async Task<string?> GetNameAsync(string afm, CancellationToken ct = default)
    {
        var env = BuildEnvelope(_user, _pass, afm.Trim());
        using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        req.Content = new StringContent(env, Encoding.UTF8);
        // StringContent has already set a text/plain Content-Type. It is removed first so the
        // header is not duplicated, then added without validation so the quoted action parameter
        // passes through verbatim.
        req.Content.Headers.Remove("Content-Type");
        req.Content.Headers.TryAddWithoutValidation(
            "Content-Type", "application/soap+xml; charset=UTF-8; action=\"" + Action + "\"");

        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        // Only a non-XML body, such as an empty body or an HTML error page, is reported by status
        // code. An XML body is parsed whatever the status, so a SOAP fault sent with HTTP 500
        // still surfaces the service's own message.
        if (!body.TrimStart().StartsWith('<'))
            throw new GsisException($"Η ΓΓΠΣ απάντησε HTTP {(int)resp.StatusCode}.", "HTTP");

        return ParseName(body);
    }
}
