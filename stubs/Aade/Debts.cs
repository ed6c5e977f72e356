// Part of the AADE stand-in (see Program.cs): the TAXISnet debts pages, built from the signed-in
// taxpayer's debts, and the payment-code pages their buttons lead to.
using System.Net;
using System.Text;

namespace MyDataDocs.Stubs;

internal static class DebtsPages
{
    public const string App = "/taxisnet/";
    private const string RoleCookie = "gr.taxisnet.infrastructure.common.web.ActorRoleCookieResolver.ACTOR_ROLE";
    private static readonly string[] UnregFields = ["afm", "debtId", "etos", "kae", "doy", "eidos", "aa", "poso", "lang"];
    private static readonly string[] RegFields = ["afm", "arrangement", "debtId", "kind", "lang"];

    private static string E(string s) => WebUtility.HtmlEncode(s);
    private static string Eur(decimal d) => StubData.Amount(d) + " €";

    public static IResult Home(HttpContext ctx, StubState st) =>
        SignIn.Gate(ctx, st, App, out var answer) is { } tp
            ? SignIn.Html($"<h1>myTAXISnet</h1><p>Καλώς ήρθατε {E(tp.Name)}</p>")
            : answer;

    /// <summary>The signed-in taxpayer acting for themself (the role cookie); else the answer.</summary>
    private static Taxpayer? Self(HttpContext ctx, StubState st, out IResult answer)
    {
        var tp = SignIn.Gate(ctx, st, App, out answer);
        if (tp is not null && ctx.Request.Cookies[RoleCookie] != "SELF_SERVICE")
        {
            answer = Results.Content("Δεν επιλέχθηκε ρόλος.", statusCode: 403);
            return null;
        }
        return tp;
    }

    public static IResult Page(HttpContext ctx, StubState st, bool regulated)
    {
        if (Self(ctx, st, out var answer) is not { } tp) return answer;
        var debts = tp.Debts.Where(d => d.Regulated == regulated).ToList();
        var html = new StringBuilder();
        html.Append($"<table><tr><td>ΑΦΜ</td><td>{tp.Afm}</td></tr><tr><td>Επωνυμία</td><td>{E(tp.Name)}</td></tr></table>");

        var summary = regulated
            ? new (string, decimal)[]
            {
                ("Συνολικό Ρυθμιζόμενο Ποσό Βασικής Οφειλής", debts.Sum(d => d.Amount)),
                ("Ρυθμιζόμενες Προσαυξήσεις,Τόκοι,Τέλη", debts.Sum(d => d.Surcharges)),
                ("Συνολικό Ρυθμιζόμενο Ποσό", debts.Sum(d => d.Total)),
                ("Συνολικό Ποσό Οφειλής", debts.Sum(d => d.Remaining)),
            }
            : new (string, decimal)[]
            {
                ("Μη Ληξιπρόθεσμο Υπόλοιπο Οφειλών", debts.Where(d => !d.Overdue).Sum(d => d.Amount)),
                ("Ληξιπρόθεσμο Υπόλοιπο Οφειλών", debts.Where(d => d.Overdue).Sum(d => d.Amount)),
                ("Προσαυξήσεις,Τόκοι,τέλη", debts.Sum(d => d.Surcharges)),
                ("Συνολικό Ποσό Οφειλών εκτός ρύθμισης", debts.Sum(d => d.Total)),
            };
        html.Append("<table>");
        foreach (var (label, value) in summary)
            html.Append($"<tr><td class=\"wintxtB10nowrap\">{label}</td><td>{Eur(value)}</td></tr>");
        html.Append("</table>");

        var fields = regulated ? RegFields : UnregFields;
        html.Append($"<form name=\"displayPaymentCodeForm\" method=\"get\" action=\"{(regulated ? "displayArrangementCode.htm" : "displayDebtPaymentCode.htm")}\">");
        foreach (var f in fields) html.Append($"<input type=\"hidden\" name=\"{f}\" value=\"\"/>");
        html.Append("</form>");

        string[] headers = regulated
            ? ["Περιγραφή", "Αρ. Ρύθμισης", "Ρυθμιζόμενο Ποσό Βασικής Οφειλής", "Προσαυξ.", "Συνολικό Υπόλοιπο", "Έκδοση ΤΡΟ"]
            : ["Περιγραφή", "Ημ/νία Λήξης", "Βασική Οφειλή", "Ληξιπρόθεσμο Υπόλοιπο", "Προσαυξ.", "Συνολικό Υπόλοιπο", "Έκδοση Ταυτότητας Οφειλής"];
        html.Append("<table class=\"debts\"><tr class=\"tblHeader\">");
        foreach (var h in headers) html.Append($"<td>{h}</td>");
        html.Append("</tr>");
        int discounts = 0;
        for (int r = 0; r < debts.Count; r++)
        {
            var d = debts[r];
            string[] cells = regulated
                ? [E(d.Title), E(d.Arrangement), Eur(d.Amount), Eur(d.Surcharges), Eur(d.Remaining)]
                : [E(d.Title), d.Due, Eur(d.Amount), Eur(d.Overdue ? d.Amount : 0), Eur(d.Surcharges), Eur(d.Total)];
            // The button's arguments: for an unregulated debt a flag, the page and the nine fields;
            // for a regulated one a flag and the five fields.
            string[] args = regulated
                ? ["2", tp.Afm, d.Arrangement, d.Id, "R", "el"]
                : ["1", "displayDebtPaymentCode.htm", tp.Afm, d.Id, d.Due[^4..], "1234", "1101", "Φ", (r + 1).ToString(), ((int)(d.Total * 100)).ToString(), "el"];
            html.Append($"<tr class=\"tblRow{r % 2 + 1}\">");
            foreach (var c in cells) html.Append($"<td>{c}</td>");
            html.Append($"<td><button type=\"button\" onclick=\"doDisplayPaymentCode({string.Join(",", args.Select(a => "'" + E(a) + "'"))})\">Πληρωμή</button>");
            if (d.Discount is not null) html.Append($"<span id=\"showTObut_{discounts++}\">έκπτωση</span>");
            html.Append("</td></tr>");
        }
        html.Append("</table>");

        for (int r = 0; r < debts.Count; r++)
        {
            html.Append($"<table id=\"installmentInfo_{r}\"><tr class=\"tblHeader\"><td>Α/Α</td><td>Ημ/νία λήξης</td><td>Ποσό Δόσης</td><td>Καταβληθέν</td><td>Υπόλοιπο</td></tr>");
            foreach (var (i, k) in debts[r].Installments.Select((i, k) => (i, k)))
                html.Append($"<tr class=\"tblRow{k % 2 + 1}\"><td>{i.No}</td><td>{i.Due}</td><td>{StubData.Amount(i.Amount)}</td><td>{StubData.Amount(i.Paid)}</td><td>{StubData.Amount(i.Amount - i.Paid)}</td></tr>");
            html.Append("</table>");
        }
        foreach (var (d, k) in debts.Where(d => d.Discount is not null).Select((d, k) => (d, k)))
            html.Append($"<div id=\"generalInstallmentInfo_{k}\"><table><tr><td>Ημ/νία ισχύος έκπτωσης</td><td>{d.Discount!.Until}</td>" +
                        $"<td>Ποσό έκπτωσης</td><td>{Eur(d.Discount.Amount)}</td></tr></table></div>");
        return SignIn.Html(html.ToString());
    }

    /// <summary>The payment-code page of one of the signed-in taxpayer's debts.</summary>
    public static IResult Code(HttpContext ctx, StubState st, bool regulated)
    {
        if (Self(ctx, st, out var answer) is not { } tp) return answer;
        var q = ctx.Request.Query;
        var debt = tp.Debts.FirstOrDefault(d => d.Id == q["debtId"].ToString().Trim() && d.Regulated == regulated);
        if (debt is null || q["afm"].ToString().Trim() != tp.Afm)
            return Results.Content("Η οφειλή δεν βρέθηκε.", statusCode: 404);
        var label = regulated ? "Ταυτότητα Ρυθμισμένης Οφειλής" : "Ταυτότητα Οφειλής";
        return SignIn.Html($"<form name=\"form1\"><table><tr><td class=\"wintxtB10nowrap\">{label}</td>" +
                           $"<td align=\"left\">{debt.PaymentCode}</td></tr><tr><td class=\"wintxtB10nowrap\">Ποσό</td>" +
                           $"<td align=\"left\">{Eur(debt.Remaining)}</td></tr></table></form>");
    }
}
