// Part of the AADE stand-in (see Program.cs): the GSIS registry's SOAP 1.2 service (RgWsPublic2),
// which answers the registered name of an AFM to a user with WS-Security credentials.
using System.Xml.Linq;

namespace MyDataDocs.Stubs;

/// <summary>
/// The stub knows a single registry user, the one in its data, and checks the username and password
/// by plain equality; the real GSIS registry service accepts the credentials of any user registered
/// for it.
/// </summary>
internal static class RegistryService
{
    private static readonly XNamespace Env = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Srvc = "http://rgwspublic2/RgWsPublic2Service";
    private static readonly XNamespace Rg = "http://rgwspublic2/RgWsPublic2";

    public static async Task<IResult> Call(HttpContext ctx, StubState st)
    {
        XElement request;
        try { request = XElement.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
        catch (System.Xml.XmlException)
        {
            return Answer(new XElement(Env + "Fault", new XElement(Env + "Code", new XElement(Env + "Value", "env:Sender")),
                new XElement(Env + "Reason", new XElement(Env + "Text", "Μη έγκυρο μήνυμα SOAP"))), 400);
        }
        string Value(string name) => request.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";

        var reg = st.Data.Registry;
        var afm = Value("afm_called_for");
        var name = st.Data.ByAfm(afm)?.Name ?? reg.Names.GetValueOrDefault(afm);
        var (code, descr) = Value("Username") != reg.User || Value("Password") != reg.Password
            ? ("RG_WS_PUBLIC_TOKEN_USERNAME_NOT_AUTHENTICATED", "Ο χρήστης δεν έχει πιστοποιηθεί.")
            : name is null
                ? ("RG_WS_PUBLIC_AFM_CALLED_FOR_NOT_FOUND", "Ο ΑΦΜ για τον οποίο ζητούνται πληροφορίες δεν υπάρχει.")
                : ("", "");
        return Answer(new XElement(Srvc + "rgWsPublic2AfmMethodResponse", new XElement(Srvc + "result",
            new XElement(Rg + "rg_ws_public2_result_rtType",
                new XElement(Rg + "call_seq_id", Random.Shared.Next(1_000_000, 9_999_999)),
                new XElement(Rg + "error_rec", new XElement(Rg + "error_code", code), new XElement(Rg + "error_descr", descr)),
                new XElement(Rg + "afm_called_by_rec", new XElement(Rg + "token_username", Value("Username"))),
                code.Length > 0 ? null : new XElement(Rg + "basic_rec",
                    new XElement(Rg + "afm", afm), new XElement(Rg + "onomasia", name))))), 200);
    }

    private static IResult Answer(XElement body, int status) => Results.Content(
        new XElement(Env + "Envelope", new XAttribute(XNamespace.Xmlns + "env", Env), new XElement(Env + "Body", body))
            .ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8", statusCode: status);
}
