// Part of the AADE stand-in (see Program.cs): the e-EFKA sign-in through GSIS OAuth (a plain one)
// and the KEAO debtor pages, JSF pages whose ajax posts answer partial-response XML, built from
// the signed-in taxpayer's agencies.
using System.Collections.Concurrent;
using System.Net;
using Microsoft.AspNetCore.WebUtilities;

namespace MyDataDocs.Stubs;

/// <summary>An e-EFKA session: who signed in, whether the role was chosen, what is open.</summary>
public sealed class EfkaSession
{
    public Taxpayer? User { get; set; }
    public bool Role { get; set; }
    public KeaoAgency? Agency { get; set; }
    public KeaoSettlement? Settlement { get; set; }
    /// <summary>The view states its pages handed out; a post must carry one of them.</summary>
    public ConcurrentDictionary<string, bool> Views { get; } = new();
}

/// <summary>A GSIS OAuth session: the signed-in user and the authorization waiting for approval.</summary>
public sealed class OAuthSession
{
    public Taxpayer? User { get; set; }
    public string Pending { get; set; } = "";
}

internal static class KeaoPages
{
    private const string Efka = "https://services.e-efka.gov.gr";
    private const string OAuth = "https://oauth2.gsis.gr/oauth2server";
    public const string Home = "/ssp.commonservices.home/views/secure/index.xhtml";
    public const string List = "/keao/views/debtor/amoList.xhtml";
    private const string Agencies = "amoForm:dt-table", Charges = "debtorTransForm:mainTabView:dt-table-1",
        Credits = "debtorTransForm:mainTabView:dt-table-2", Settlements = "debtorTransForm:mainTabView:dt-table-3",
        Installments = "debtorTransForm:dt-settlement-installment-analysis", DueTable = "paymentsForm:installmentsTable",
        DueDetails = "paymentsForm:dt-latest-unpaid-installment", CurrentTable = "paymentsForm:currentDebtsTable";

    private static string E(string s) => WebUtility.HtmlEncode(s);
    private static string N(decimal d) => StubData.Amount(d);

    private static T? Session<T>(HttpContext ctx, ConcurrentDictionary<string, T> map, string path, bool create) where T : class, new()
    {
        if (ctx.Request.Cookies["JSESSIONID"] is { } id && map.TryGetValue(id, out var found)) return found;
        if (!create) return null;
        id = StubState.NewId();
        ctx.Response.Cookies.Append("JSESSIONID", id, new CookieOptions { Path = path, Secure = true, HttpOnly = true });
        return map[id] = new T();
    }

    private static EfkaSession? EfkaSessionOf(HttpContext ctx, StubState st, bool create = false) => Session(ctx, st.Efka, "/", create);
    private static OAuthSession OAuthSessionOf(HttpContext ctx, StubState st) => Session(ctx, st.OAuth, "/oauth2server", true)!;

    // ---------- sign-in ----------

    public static IResult Index() => SignIn.Html(
        "<h1>e-ΕΦΚΑ</h1><a id=\"social-taxisnet-employer\" href=\"/ssp.commonservices.home/login/employer\">Εργοδότες</a>" +
        "<form id=\"nonEmployeeForm\" method=\"post\" action=\"/ssp.commonservices.home/login/non-employee\">" +
        "<button id=\"social-external-non-employee\" type=\"submit\">Ασφαλισμένοι</button></form>");

    /// <summary>Either entry opens a session and asks GSIS for an authorization.</summary>
    public static IResult Enter(HttpContext ctx, StubState st)
    {
        EfkaSessionOf(ctx, st, create: true);
        return Results.Redirect(OAuth + "/oauth/authorize?client_id=efka&response_type=code&redirect_uri="
                                + Uri.EscapeDataString(Efka + "/ssp.commonservices.home/callback"));
    }

    public static IResult Authorize(HttpContext ctx, StubState st)
    {
        var session = OAuthSessionOf(ctx, st);
        if (ctx.Request.QueryString.HasValue) session.Pending = OAuth + "/oauth/authorize" + ctx.Request.QueryString;
        return session.User is null
            ? Results.Redirect(OAuth + "/login.jsp")
            : SignIn.Html("<h1>Έγκριση πρόσβασης</h1><form id=\"confirmationForm\" action=\"authorize\" method=\"post\">" +
                          "<input type=\"hidden\" name=\"user_oauth_approval\" value=\"true\"/><input type=\"submit\" value=\"Έγκριση\"/></form>");
    }

    public static IResult LoginPage(HttpContext ctx) => SignIn.Html(
        (ctx.Request.Query.ContainsKey("error") ? "<p class=\"error\">Λάθος όνομα χρήστη ή κωδικός.</p>" : "") +
        "<form action=\"j_spring_security_check\" method=\"post\"><input id=\"j_username\" name=\"j_username\"/>" +
        "<input id=\"j_password\" name=\"j_password\" type=\"password\"/><input type=\"submit\" value=\"Σύνδεση\"/></form>");

    public static async Task<IResult> Check(HttpContext ctx, StubState st)
    {
        var form = await ctx.Request.ReadFormAsync();
        var session = OAuthSessionOf(ctx, st);
        session.User = st.Data.ByLogin(form["j_username"], form["j_password"]);
        return Results.Redirect(session.User is null ? OAuth + "/login.jsp?error=1"
            : session.Pending.Length > 0 ? session.Pending : OAuth + "/");
    }

    public static async Task<IResult> Approve(HttpContext ctx, StubState st)
    {
        var form = await ctx.Request.ReadFormAsync();
        var session = OAuthSessionOf(ctx, st);
        if (session.User is null || session.Pending.Length == 0 || form["user_oauth_approval"] != "true")
            return Results.Content("Δεν υπάρχει αίτημα έγκρισης.", statusCode: 400);
        var back = QueryHelpers.ParseQuery(new Uri(session.Pending).Query)["redirect_uri"].ToString();
        session.Pending = "";
        return Results.Redirect(back + "?code=" + st.Open("code", session.User.Afm));
    }

    private static IResult RoleForm(string error) => SignIn.Html(error +
        "<form id=\"kc-form-select-role\" action=\"/ssp.commonservices.home/role\" method=\"post\">" +
        "<select name=\"role\"><option value=\"external-non-employee\">Ασφαλισμένος</option><option value=\"external-employer\">Εργοδότης</option></select>" +
        "<input name=\"afm\"/><input name=\"amka\"/><input name=\"ame\"/><input type=\"submit\" name=\"submit-role-attribute\" value=\"Υποβολή\"/></form>");

    public static IResult Callback(HttpContext ctx, StubState st)
    {
        var session = EfkaSessionOf(ctx, st);
        if (session is null || st.Take("code", ctx.Request.Query["code"]) is not { } tp)
            return Results.Content("Μη έγκυρος κωδικός έγκρισης.", statusCode: 400);
        session.User = tp;
        return RoleForm("");
    }

    /// <summary>The role holds if its AFM is the signed-in one's and its AMKA or AME theirs too.</summary>
    public static async Task<IResult> Role(HttpContext ctx, StubState st)
    {
        var form = await ctx.Request.ReadFormAsync();
        var session = EfkaSessionOf(ctx, st);
        var tp = session?.User;
        bool ok = tp is not null && form["afm"] == tp.Afm && (form["role"].ToString() switch
        {
            "external-employer" => tp.Ame.Length > 0 && form["ame"] == tp.Ame,
            "external-non-employee" => tp.Amka.Length > 0 && form["amka"] == tp.Amka,
            _ => false,
        });
        if (!ok) return RoleForm("<p class=\"error\">Τα στοιχεία του ρόλου δεν αντιστοιχούν στον χρήστη.</p>");
        session!.Role = true;
        return SignIn.Html($"<div id=\"viewsPanel\"><h2>Καλώς ήρθατε, {E(tp!.Name)}</h2></div>" +
                           $"<div id=\"landingNavigation\"><a href=\"{List}\"><i class=\"pi pi-euro\"></i><span>Ηλεκτρονική Πλατφόρμα Οφειλετών - KEAO</span></a></div>");
    }

    // ---------- KEAO ----------

    private static string Button(string id, string text) => $"<button id=\"{id}\" type=\"button\">{text}</button>";

    private static string[] Inst(KeaoInstallment i) => [E(i.No), i.Due, N(i.Amount), N(i.Paid), N(i.Balance), N(i.Surcharge)];

    /// <summary>A table's headers, rows (cells already HTML) and rows per page.</summary>
    private static (string[] Headers, List<string[]> Rows, int PerPage)? Table(EfkaSession s, string id)
    {
        var a = s.Agency;
        string[] inst = ["Α/Α", "Ημ/νία Λήξης", "Ποσό", "Καταβλ.", "Υπόλοιπο", "Προσαύξηση"];
        return id switch
        {
            Agencies => (["ΑΜΟ", "Περιγραφή", "ΑΜ", "Επωνυμία", ""], s.User!.Keao.Select((x, i) => new[]
                { E(x.Amo), E(x.Description), E(x.Am), E(x.Name), Button($"{Agencies}:{i}:select", "Επιλογή") }).ToList(), 20),
            Charges when a is not null => (["Κλάδος", "Ημ/νία", "Παραστατικό", "Βεβαίωση", "Χρέωση", "Υπόλοιπο", "Πίστωση", "Έκπτωση",
                "Διαγραφή", "Πρόσθετα Τέλη", "Έκπτωση Τελών"], a.Charges.Select(c => new[] { E(c.Branch), c.Date, E(c.Document),
                E(c.Certification), N(c.Charge), N(c.Balance), N(c.Credit), N(c.Discount), N(c.WriteOff), N(c.Extra), N(c.ExtraDiscount) }).ToList(), 20),
            Credits when a is not null => (["Κλάδος", "Ημ/νία", "Παραστατικό", "Κωδ. Κίνησης", "Σύνολο", "Κύρια Εισφορά", "Πρόσθετα Τέλη",
                "Προσαυξήσεις"], a.Credits.Select(c => new[] { E(c.Branch), c.Date, E(c.Document), E(c.MoveCode), N(c.Total), N(c.Main),
                N(c.Extra), N(c.Surcharges) }).ToList(), 20),
            Settlements when a is not null => (["Κλάδος", "Απόφαση", "Κύρια Εισφορά", "Πρόσθετα Τέλη", "Τόκος", "Σύνολο", "Είδος", "Τρόπος",
                "Κατάσταση", ""], a.Settlements.Select((x, i) => new[] { E(x.Branch), E(x.Decision), N(x.Main), N(x.Extra), N(x.Interest),
                N(x.Total), E(x.Type), E(x.PayMethod), E(x.Status), $"<div id=\"{Settlements}:{i}:actionSelect3_menu\">" +
                (x.Installments.Count > 0 ? $"<a id=\"{Settlements}:{i}:installments\" href=\"#\">Ανάλυση Δόσεων</a>" : "") + "</div>" }).ToList(), 20),
            Installments when s.Settlement is not null => (inst, s.Settlement.Installments.Select(Inst).ToList(), 10),
            DueTable when a is not null => (["Κλάδος", "Απόφαση", "Είδος", "Ποσό", ""], a.Due.Select((d, i) => new[]
                { E(d.Branch), E(d.Decision), E(d.Type), N(d.Amount), Button($"{DueTable}:{i}:details", "Ανάλυση Δόσεων") }).ToList(), 10),
            CurrentTable when a is not null => (["Ημ/νία", "Παραστατικό", "Κύρια Οφειλή", "Πρόσθετα Τέλη", "Σύνολο"],
                a.Current.Select(c => new[] { c.Date, E(c.Document), N(c.Main), N(c.Extra), N(c.Total) }).ToList(), 10),
            _ => null,
        };
    }

    private static string Rows((string[] Headers, List<string[]> Rows, int PerPage) t, int first, int count)
    {
        if (t.Rows.Count == 0) return $"<tr class=\"ui-datatable-empty-message\"><td colspan=\"{t.Headers.Length}\">Δεν βρέθηκαν εγγραφές</td></tr>";
        return string.Concat(t.Rows.Skip(first).Take(count).Select((r, k) => $"<tr data-ri=\"{first + k}\" role=\"row\">" +
            string.Concat(r.Select((v, j) => $"<td role=\"gridcell\"><span class=\"ui-column-title\">{t.Headers[j]}</span>{v}</td>")) + "</tr>"));
    }

    /// <summary>The table's first page, with the paginator's row count as PrimeFaces writes it.</summary>
    private static string TableHtml(EfkaSession s, string id)
    {
        var t = Table(s, id)!.Value;
        return $"<div id=\"{id}\" class=\"ui-datatable\"><table><thead><tr>{string.Concat(t.Headers.Select(h => $"<th>{h}</th>"))}</tr></thead>" +
               $"<tbody id=\"{id}_data\">{Rows(t, 0, t.PerPage)}</tbody></table></div>" +
               $"<script>PrimeFaces.cw(\"DataTable\",\"{id}_s\",{{id:\"{id}\",paginator:{{rows:{t.PerPage},rowCount:{t.Rows.Count}}}}});</script>";
    }

    private static string Summary(params (string Label, decimal Value)[] cells) => "<div class=\"ui-panelgrid\">" + string.Concat(cells.Select(c =>
        $"<div class=\"ui-panelgrid-cell ui-g-12 ui-md-3\">{c.Label}</div><div class=\"ui-panelgrid-cell ui-g-12 ui-md-3\">{N(c.Value)} €</div>")) + "</div>";

    private static string Header(string label, string value) =>
        $"<div class=\"ui-grid-row\"><div class=\"ui-grid-col-6\">{label}</div><div class=\"ui-grid-col-6\">{E(value)}</div></div>";

    private static IResult Partial(params (string Id, string Html)[] updates) => Results.Content(
        "<?xml version='1.0' encoding='UTF-8'?><partial-response id=\"j_id1\"><changes>" +
        string.Concat(updates.Select(u => $"<update id=\"{u.Id}\"><![CDATA[{u.Html}]]></update>")) + "</changes></partial-response>",
        "text/xml; charset=utf-8");

    public static IResult ListPage(HttpContext ctx, StubState st)
    {
        if (EfkaSessionOf(ctx, st) is not { Role: true } s) return Results.Redirect(Efka + Home);
        var view = StubState.NewId();
        s.Views[view] = true;
        return SignIn.Html($"<div id=\"sidebarUserInfo\">{E(s.User!.Name)}</div>" +
            "<form id=\"logoutForm\" action=\"/keao/views/logout.xhtml\" method=\"post\"><a id=\"logoutForm:logoutLink\" href=\"#\"><i></i> Αποσύνδεση</a></form>" +
            $"<form id=\"amoForm\" action=\"{List}\" method=\"post\"><input type=\"hidden\" name=\"jakarta.faces.ViewState\" value=\"{view}\"/>" +
            TableHtml(s, Agencies) + "</form><form id=\"MenuForm\"></form><div id=\"mainContentPanel\"></div>");
    }

    /// <summary>Every ajax post of the KEAO pages, told apart by its source.</summary>
    public static async Task<IResult> Ajax(HttpContext ctx, StubState st)
    {
        var form = await ctx.Request.ReadFormAsync();
        var s = EfkaSessionOf(ctx, st);
        if (s is not { Role: true } || !s.Views.ContainsKey(form["jakarta.faces.ViewState"].ToString()))
            return Results.Content("ViewExpiredException", statusCode: 500);
        var source = form["jakarta.faces.source"].ToString();
        var parts = source.Split(':');
        var a = s.Agency;

        if (source == "logoutForm:logoutLink")
        {
            st.Efka.TryRemove(ctx.Request.Cookies["JSESSIONID"]!, out _);
            return Results.Content($"<?xml version='1.0' encoding='UTF-8'?><partial-response><redirect url=\"{Efka + Home}\"/></partial-response>", "text/xml");
        }
        if (source.StartsWith(Agencies + ":") && source.EndsWith(":select") && int.TryParse(parts[^2], out var ai) && ai < s.User!.Keao.Count)
        {
            s.Agency = s.User.Keao[ai];
            const string onclick = "PrimeFaces.ab({{s:&quot;{0}&quot;,f:&quot;MenuForm&quot;,u:&quot;mainContentPanel MenuForm&quot;}});return false;";
            string Item(string id, string text) => $"<li><a id=\"{id}\" role=\"menuitem\" href=\"#\" onclick=\"{string.Format(onclick, id)}\"><span>{text}</span></a></li>";
            return Partial(("amoForm", ""), ("sidebarUserInfo", E(s.Agency.Name)),
                ("MenuForm", "<ul>" + Item("MenuForm:debtor", "Κινήσεις Οφειλέτη") + Item("MenuForm:payments", "Πληρωμή / IRIS") + "</ul>"),
                ("mainContentPanel", $"<h2>{E(s.Agency.Amo)} - {E(s.Agency.Description)}</h2>"));
        }
        if (a is null) return Results.Content("Δεν επιλέχθηκε φορέας.", statusCode: 500);
        if (source == "MenuForm:debtor")
            return Partial(("mainContentPanel", Header("Ταυτότητα Οφειλέτη:", a.DebtorId) + Header("Αρμόδιο Υποκ/μα:", a.Office) +
                "<form id=\"debtorTransForm\" action=\"/keao/views/debtor/debtorTransactions.xhtml\" method=\"post\">" +
                Summary(("Χρέωση:", a.Charges.Sum(c => c.Charge)), ("Πίστωση:", a.Charges.Sum(c => c.Credit)), ("Έκπτωση:", a.Charges.Sum(c => c.Discount)),
                    ("Διαγραφή:", a.Charges.Sum(c => c.WriteOff)), ("Έκπτωση Προσθέτων Τελών:", a.Charges.Sum(c => c.ExtraDiscount)),
                    ("Καταβληθέντα Πρόσθετα Τέλη:", 0), ("Υπόλοιπο:", a.Charges.Sum(c => c.Balance))) +
                $"<div id=\"debtorTransForm:mainTabView\">{TableHtml(s, Charges)}</div></form>"), ("MenuForm", ""));
        if (source == "MenuForm:payments")
            return Partial(("mainContentPanel", "<form id=\"paymentsForm\" action=\"/keao/views/debtor/payments.xhtml\" method=\"post\">" +
                $"<div class=\"covid\">Ταυτότητα Οφειλέτη: {E(a.CovidCode)} Συνολικό Ποσό Οφειλών COVID: 0,00 €</div>" +
                TableHtml(s, DueTable) + TableHtml(s, CurrentTable) + "</form>"), ("MenuForm", ""));
        if (source == "debtorTransForm:mainTabView")
            return Partial(("debtorTransForm:mainTabView", form["debtorTransForm:mainTabView_tabindex"] == "1"
                ? Summary(("Συνολικό Ποσό:", a.Credits.Sum(c => c.Total)), ("Πρόσθετα Τέλη:", a.Credits.Sum(c => c.Extra)),
                    ("Κύρια Εισφορά:", a.Credits.Sum(c => c.Main)), ("Προσαυξήσεις:", a.Credits.Sum(c => c.Surcharges))) + TableHtml(s, Credits)
                : TableHtml(s, Settlements)));
        if (source.StartsWith(Settlements + ":") && source.EndsWith(":installments") && int.TryParse(parts[^2], out var si) && si < a.Settlements.Count)
        {
            s.Settlement = a.Settlements[si];
            return Partial(("debtorTransForm:settlementInstallmentAnalysisDialog", $"<span>Ανάλυση Δόσεων {E(s.Settlement.Decision)}</span>"),
                (Installments, TableHtml(s, Installments)));
        }
        if (source.StartsWith(DueTable + ":") && source.EndsWith(":details") && int.TryParse(parts[^2], out var di) && di < a.Due.Count)
            return Partial(("paymentsForm:latestUnpaidInstallmentDialog", $"<div id=\"{DueDetails}\"><table><tbody id=\"{DueDetails}_data\">" +
                Rows((["Α/Α", "Ημ/νία Λήξης", "Ποσό", "Καταβλ.", "Υπόλοιπο", "Προσαύξηση"], a.Due[di].Details.Select(Inst).ToList(), 100), 0, 100) +
                "</tbody></table></div>"));
        // A table's next page: the rows from _first on.
        if (Table(s, source) is { } table && int.TryParse(form[source + "_first"], out var first) && int.TryParse(form[source + "_rows"], out var rows))
            return Partial((source, Rows(table, first, rows)));
        return Results.Content("Άγνωστη ενέργεια.", statusCode: 400);
    }
}
