// Part of the AADE stand-in (see Program.cs): the AADE requests app (eticketaade) and its API:
// getUser gives the signed-in taxpayer's AFM and an access token, filterMessages their requests a
// page at a time.
using System.Text.Json.Nodes;

namespace MyDataDocs.Stubs;

internal static class RequestsApi
{
    public const string App = "/saadekef/";

    /// <summary>
    /// This page is only a heading and the AFM, unlike the real requests app, which serves a full
    /// web application; here it is just where the sign-in lands.
    /// </summary>
    public static IResult Entry(HttpContext ctx, StubState st) =>
        SignIn.Gate(ctx, st, App, out var answer) is { } tp
            ? SignIn.Html($"<h1>Επικοινωνία με την ΑΑΔΕ</h1><p>{tp.Afm}</p>")
            : answer;

    /// <summary>The caller: by the app's session, or by the access token getUser gave.</summary>
    private static Taxpayer? Caller(HttpContext ctx, StubState st)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") ? st.Find("token", auth[7..]) : SignIn.Gate(ctx, st, App, out _, api: true);
    }

    public static IResult GetUser(HttpContext ctx, StubState st) =>
        Caller(ctx, st) is { } tp
            ? Results.Json(new { userData = new { userVat = tp.Afm, userName = tp.Name, accessToken = st.Open("token", tp.Afm) } })
            : Results.Json(new { error = "Δεν υπάρχει συνεδρία." }, statusCode: 401);

    public static async Task<IResult> Filter(HttpContext ctx, StubState st)
    {
        if (Caller(ctx, st) is not { } tp) return Results.Json(new { error = "Δεν υπάρχει συνεδρία." }, statusCode: 401);
        var body = await JsonNode.ParseAsync(ctx.Request.Body);
        var vat = body?["transactorVat"]?.ToString() ?? "";
        if (vat.Length > 0 && vat != tp.Afm) return Results.Json(new { error = "Άλλος ΑΦΜ." }, statusCode: 403);
        int index = (int?)body?["pageIndex"] ?? 0, size = Math.Max(1, (int?)body?["pageSize"] ?? 10);
        var all = tp.Requests.OrderByDescending(r => r.Updated).ToList();
        return Results.Json(new
        {
            pageIndex = index, pageSize = size, totalElements = all.Count,
            pageCount = (all.Count + size - 1) / size,
            entityModels = all.Skip(index * size).Take(size).Select(r => new
            {
                messageId = r.MessageId, caseNumber = r.CaseNumber, diadikasiaText = r.Subject,
                thematicalGroupText = r.Group, orgGroupText = "ΑΑΔΕ", idSubDepartmentAitimatosText = r.Department,
                submittedDate = r.Submitted, updatedDate = r.Updated, messageStatusText = r.Status,
                messageText = r.Message, answerText = r.Answer, taxeeVat = tp.Afm, taxeeName = tp.Name,
            }),
        });
    }
}
