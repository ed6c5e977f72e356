// Part of the AADE stand-in (see Program.cs): which address answers what.
namespace MyDataDocs.Stubs;

internal static class Routes
{
    /// <summary>
    /// Only the addresses mapped below answer; any other path gets the framework's 404, whereas the
    /// real hosts serve whole sites.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("/mylogin/login.jsp", SignIn.Page);
        app.MapPost("/mylogin/login.jsp", SignIn.Post);

        const string info = "/taxisnet/info/protected/";
        app.MapGet("/taxisnet/mytaxisnet/protected/home.htm", DebtsPages.Home);
        app.MapGet(info + "displayDebtInfoAndPay.htm", (HttpContext c, StubState s) => DebtsPages.Page(c, s, false));
        app.MapGet(info + "displayArrangementInfoAndPay.htm", (HttpContext c, StubState s) => DebtsPages.Page(c, s, true));
        app.MapGet(info + "displayDebtPaymentCode.htm", (HttpContext c, StubState s) => DebtsPages.Code(c, s, false));
        app.MapGet(info + "displayArrangementCode.htm", (HttpContext c, StubState s) => DebtsPages.Code(c, s, true));

        app.MapGet("/saadekef/eticketaade", RequestsApi.Entry);
        app.MapGet("/saadekef/eticketaade/api/amsmsg/getUser", RequestsApi.GetUser);
        app.MapPost("/saadekef/eticketaade/api/amsmsg/filterMessages", RequestsApi.Filter);

        const string monthly = MonthlyApi.App + "webresources/monthlyreport/";
        app.MapGet(MonthlyApi.App, MonthlyApi.Entry);
        app.MapGet(monthly + "getToken", MonthlyApi.Token);
        foreach (var action in new[] { "getuserdata", "getEtos", "getPrintPDF" })
            app.MapPost(monthly + action, (HttpContext c, StubState s) => MonthlyApi.Call(c, s, action));

        app.MapGet(KeaoPages.Home, KeaoPages.Index);
        app.MapMethods("/ssp.commonservices.home/login/{kind}", ["GET", "POST"], KeaoPages.Enter);
        app.MapGet("/oauth2server/oauth/authorize", KeaoPages.Authorize);
        app.MapPost("/oauth2server/oauth/authorize", KeaoPages.Approve);
        app.MapGet("/oauth2server/login.jsp", KeaoPages.LoginPage);
        app.MapPost("/oauth2server/j_spring_security_check", KeaoPages.Check);
        app.MapGet("/ssp.commonservices.home/callback", KeaoPages.Callback);
        app.MapPost("/ssp.commonservices.home/role", KeaoPages.Role);
        app.MapGet(KeaoPages.List, KeaoPages.ListPage);
        foreach (var page in new[] { KeaoPages.List, "/keao/views/debtor/debtorTransactions.xhtml", "/keao/views/debtor/payments.xhtml", "/keao/views/logout.xhtml" })
            app.MapPost(page, KeaoPages.Ajax);

        app.MapGet("/myDATA/RequestTransmittedDocs", (HttpContext c, StubState s) => MyDataApi.Docs(c, s, true));
        app.MapGet("/myDATA/RequestDocs", (HttpContext c, StubState s) => MyDataApi.Docs(c, s, false));
        app.MapGet("/provider/{uid}", (StubState s, string uid) => MyDataApi.Provider(s, uid, false));
        app.MapPost("/wsaade/RgWsPublic2/RgWsPublic2", RegistryService.Call);
        app.MapGet("/provider/{uid}/pdf", (StubState s, string uid) => MyDataApi.Provider(s, uid, true));
    }
}
