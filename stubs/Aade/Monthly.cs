// Part of the AADE stand-in (see Program.cs): the monthly-report app (Μηνιαία Ενημέρωση). Every
// call of its API takes a one-time token from getToken in Authorization, a body of base64url JSON,
// and answers <result> with base64url JSON; getPrintPDF answers the report's PDF.
using System.Text;
using System.Text.Json;

namespace MyDataDocs.Stubs;

internal static class MonthlyApi
{
    public const string App = "/saadeapps3/MonthlyReport/";

    private static string B64(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Unb64(string text)
    {
        var t = text.Trim().Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(t.PadRight(t.Length + (4 - t.Length % 4) % 4, '=')));
    }

    private static IResult Result(object value) => Results.Content(
        $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><response><result>{B64(JsonSerializer.Serialize(value))}</result></response>",
        "application/xml; charset=utf-8");

    public static IResult Entry(HttpContext ctx, StubState st) =>
        SignIn.Gate(ctx, st, App, out var answer) is not null
            ? SignIn.Html("<h1>Μηνιαία Ενημέρωση Φορολογικού Λογαριασμού</h1><div id=\"app\"></div>")
            : answer;

    public static IResult Token(HttpContext ctx, StubState st) =>
        SignIn.Gate(ctx, st, App, out var answer, api: true) is { } tp
            ? Results.Json(new { token = B64(JsonSerializer.Serialize(st.Open("mrtoken", tp.Afm))) })
            : answer;

    /// <summary>The taxpayer of the session, if the token is theirs and unused; the token is spent.</summary>
    private static Taxpayer? Caller(HttpContext ctx, StubState st)
    {
        var tp = SignIn.Gate(ctx, st, App, out _, api: true);
        var owner = st.Take("mrtoken", ctx.Request.Headers.Authorization.ToString());
        return tp is not null && owner == tp ? tp : null;
    }

    public static async Task<IResult> Call(HttpContext ctx, StubState st, string action)
    {
        if (Caller(ctx, st) is not { } tp) return Results.Content("Μη έγκυρο token", statusCode: 401);
        if (action == "getuserdata") return Result(new { afm = tp.Afm, onoma = tp.Name });

        JsonElement p;
        try { p = JsonDocument.Parse(Unb64(await new StreamReader(ctx.Request.Body).ReadToEndAsync())).RootElement; }
        catch (Exception e) when (e is FormatException or JsonException) { return Results.BadRequest(); }
        if (p.GetProperty("p1").ToString() != tp.Afm) return Results.Content("Άλλος ΑΦΜ", statusCode: 403);

        if (action == "getEtos")
            return Result(tp.MonthlyReports.GroupBy(m => m[..4]).OrderByDescending(g => g.Key).Select(g =>
            {
                var row = new Dictionary<string, object> { ["etos"] = g.Key };
                for (int m = 1; m <= 12; m++) row["m" + m] = g.Contains($"{g.Key}-{m:00}") ? 1 : 0;
                return row;
            }));

        var month = $"{p.GetProperty("p2")}-{p.GetProperty("p3").GetInt32():00}";
        // The PDF here is only three lines of text, with the VAT number and the period. It is not
        // the monthly tax-account report that AADE issues.
        return tp.MonthlyReports.Contains(month)
            ? Results.File(SimplePdf.Make(["AADE monthly tax account report", $"VAT {tp.Afm}", $"Period {month[5..]}/{month[..4]}"]),
                "application/pdf")
            : Results.NotFound();
    }
}
