// Part of the AADE stand-in (see Program.cs): a plain TAXISnet/GSIS sign-in, not a rebuilt one.
// An app without a session sends the browser to the GSIS form; its post checks the pair against
// the data, opens a GSIS session and sends the browser back with a one-time ticket, for which the
// app opens its own session. While the GSIS session lasts, another app signs in without the form.
using System.Net;

namespace MyDataDocs.Stubs;

internal static class SignIn
{
    public const string LoginUrl = "https://login.gsis.gr/mylogin/login.jsp";
    private const string GsisCookie = "GSISSESSION";

    public static string Host(HttpContext ctx) =>
        ctx.Request.Headers["X-Original-Host"].FirstOrDefault() ?? ctx.Request.Host.Value ?? "";

    /// <summary>The address the client asked for, with its real host, less the ticket.</summary>
    private static string RealUrl(HttpContext ctx)
    {
        var query = string.Join("&", ctx.Request.Query.Where(q => q.Key != "ticket")
            .SelectMany(q => q.Value.Select(v => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(v ?? ""))));
        return "https://" + Host(ctx) + ctx.Request.Path + (query.Length > 0 ? "?" + query : "");
    }

    public static IResult Html(string body) => Results.Content(
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" + body + "</body></html>", "text/html; charset=utf-8");

    /// <summary>
    /// The taxpayer signed in to the app under appPath; null with the answer that signs in: the
    /// app's session for a ticket, the GSIS form for a page, 401 for an API call.
    /// </summary>
    public static Taxpayer? Gate(HttpContext ctx, StubState st, string appPath, out IResult answer, bool api = false)
    {
        answer = Results.Empty;
        if (st.Take("ticket", ctx.Request.Query["ticket"].FirstOrDefault()) is { } signedIn)
        {
            ctx.Response.Cookies.Append("JSESSIONID", st.Open("app" + appPath, signedIn.Afm),
                new CookieOptions { Path = appPath, Secure = true, HttpOnly = true });
            answer = Results.Redirect(RealUrl(ctx));
            return null;
        }
        var user = st.Find("app" + appPath, ctx.Request.Cookies["JSESSIONID"]);
        if (user is null)
            answer = api ? Results.StatusCode(401) : Results.Redirect(LoginUrl + "?service=" + Uri.EscapeDataString(RealUrl(ctx)));
        return user;
    }

    private static string WithTicket(StubState st, string service, Taxpayer tp) =>
        service + (service.Contains('?') ? "&" : "?") + "ticket=" + st.Open("ticket", tp.Afm);

    public static IResult Page(HttpContext ctx, StubState st)
    {
        var service = ctx.Request.Query["service"].FirstOrDefault() ?? "";
        return st.Find("gsis", ctx.Request.Cookies[GsisCookie]) is { } tp && service.Length > 0
            ? Results.Redirect(WithTicket(st, service, tp))
            : Form(service, "");
    }

    public static async Task<IResult> Post(HttpContext ctx, StubState st)
    {
        var form = await ctx.Request.ReadFormAsync();
        var service = form["service"].ToString();
        if (st.Data.ByLogin(form["j_username"], form["j_password"]) is not { } tp)
            return Form(service, "<p class=\"error\">Λάθος όνομα χρήστη ή κωδικός πρόσβασης.</p>");
        ctx.Response.Cookies.Append(GsisCookie, st.Open("gsis", tp.Afm), new CookieOptions { Path = "/", Secure = true, HttpOnly = true });
        return service.Length > 0 ? Results.Redirect(WithTicket(st, service, tp)) : Html("<p>Συνδεθήκατε.</p>");
    }

    private static IResult Form(string service, string error) => Html(
        "<h1>Είσοδος στις υπηρεσίες της ΓΓΠΣ</h1>" + error +
        "<form id=\"loginForm\" method=\"post\" action=\"login.jsp\">" +
        $"<input type=\"hidden\" name=\"service\" value=\"{WebUtility.HtmlEncode(service)}\"/>" +
        "<input type=\"text\" name=\"j_username\"/><input type=\"password\" name=\"j_password\"/>" +
        "<input type=\"submit\" name=\"btn_login\" value=\"Σύνδεση\"/></form>");
}
