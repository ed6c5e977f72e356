/*
 * Signs in to e-EFKA through the TAXISnet single sign-on and reads each agency's debts by driving
 * a JSF/PrimeFaces site with plain GET/POST and partial-ajax requests. FetchAsync is the entry
 * point. It calls LoginAsync, which stores the ΚΕΑΟ link in _keaoUrl. It then reads the agency
 * list through TableAsync and opens each agency with AgencyAsync. AgencyAsync in turn uses
 * MenuAsync, TabAsync and AjaxAsync, all with the ViewState taken from the page that opened the
 * agency. Every request passes through Send, so transport failures and status codes of 400 and
 * above surface as KeaoException labelled with the step name. Logout runs in a finally block.
 */
using System.Net;
using System.Text;
using HtmlAgilityPack;

namespace MyDataDocs.Core;

/// <summary>
/// Ανάγνωση οφειλών από το ΚΕΑΟ του e-ΕΦΚΑ (JSF/PrimeFaces στο services.e-efka.gov.gr)
/// μετά από σύνδεση μέσω ΓΓΠΣ (TAXISnet). Μόνο ανάγνωση.
/// </summary>
public sealed class KeaoClient : TaxisnetSession
{
    public KeaoClient(HttpClient http) : base(http) { }

    /// <summary>
    /// Stays empty until LoginAsync finishes. FetchAsync reloads this page before every agency
    /// after the first, and LogoutAsync does nothing while it is empty.
    /// </summary>
    private string _keaoUrl = "";
    /// <summary>
    /// When non-empty, LogoutAsync reads the logout form from this HTML instead of fetching the
    /// ΚΕΑΟ page again.
    /// </summary>
    private string _lastPage = "";

    private const string Accept = "application/xml,text/xml,*/*; q=0.01";

    /// <summary>GET· σφάλμα για κωδικό απάντησης 400 και άνω.</summary>
    private async Task<string> GetAsync(string url, string step, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("Accept", Accept);
        // Send returns the response, the decoded body and the raw bytes. Only the body is kept.
        var (resp, html, _) = await Send(req, step, ct);
        // Status codes of 400 and above become a KeaoException naming the step. Any lower code
        // returns the body unchanged.
        if ((int)resp.StatusCode >= 400)
            throw new KeaoException(Keao.Err($"{step}: HTTP {(int)resp.StatusCode}"));
        return html;
    }

    private async Task<string> PostFormAsync(string url,
        IEnumerable<KeyValuePair<string, string>> fields, string step, CancellationToken ct)
    {
        // FormUrlEncodedContent encodes the fields. An empty field list, as in the non-employee
        // login, posts an empty body.
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new FormUrlEncodedContent(fields)
        };
        req.Headers.TryAddWithoutValidation("Accept", Accept);
        var (resp, html, _) = await Send(req, step, ct);
        if ((int)resp.StatusCode >= 400)
            throw new KeaoException(Keao.Err($"{step}: HTTP {(int)resp.StatusCode}"));
        return html;
    }

    private async Task<(HttpResponseMessage resp, string body, byte[] bytes)> Send(
        HttpRequestMessage req, string step, CancellationToken ct)
    {
        // A KeaoException passes through unchanged, so it is not wrapped twice. An
        // AadeApiException from the base session is rewrapped with the step label prefixed. Other
        // exception types propagate as they are.
        try { return await SendFollowAsync(req, ct); }
        catch (KeaoException) { throw; }
        catch (AadeApiException e) { throw new KeaoException(Keao.Err(step + ": " + e.Message)); }
    }

    /// <summary>Partial/ajax αίτημα JSF: επιστρέφει fragments ανά render target. Σε
    /// ανακατεύθυνση φορτώνεται ολόκληρη η σελίδα ως «@page».</summary>
    internal async Task<(Dictionary<string, string> map, string raw)> AjaxAsync(string url,
        List<KeyValuePair<string, string>> fields, string step, CancellationToken ct)
    {
        // The body is built by hand with Uri.EscapeDataString. This turns the colons in client ids
        // into %3A, so "amoForm:dt-table" is sent as "amoForm%3Adt-table", and spaces in render
        // lists into %20.
        var body = string.Join("&", fields.Select(f =>
            Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value)));
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, Encoding.UTF8)
        };
        // StringContent adds its own Content-Type. It is removed and replaced with form-urlencoded
        // plus an explicit UTF-8 charset.
        req.Content.Headers.Remove("Content-Type");
        req.Content.Headers.TryAddWithoutValidation("Content-Type",
            "application/x-www-form-urlencoded; charset=UTF-8");
        req.Headers.TryAddWithoutValidation("Accept", Accept);
        // Faces-Request: partial/ajax makes JSF answer with a partial-response document rather
        // than a full page.
        req.Headers.TryAddWithoutValidation("Faces-Request", "partial/ajax");
        req.Headers.TryAddWithoutValidation("X-Requested-With", "XMLHttpRequest");
        var (resp, raw, _) = await Send(req, step, ct);
        if ((int)resp.StatusCode >= 400)
            throw new KeaoException(Keao.Err($"{step}: HTTP {(int)resp.StatusCode}"));

        // Keao.Partial yields fragments keyed by update target id, any extension content, and a
        // redirect target. A non-null reload means the server asked for a redirect.
        var (map, ext, reload) = Keao.Partial(raw);
        if (reload != null)
        {
            // ανακατεύθυνση: φορτώνεται ολόκληρη η σελίδα
            var full = await GetAsync(Keao.Resolve(reload), step, ct);
            // The full page is stored under the single key "@page". MenuAsync and AgencyAsync fall
            // back to that key when their expected target is absent.
            return (new Dictionary<string, string> { ["@page"] = full }, full);
        }
        // "@extension" is added only when extension content exists. TabAsync leaves this key out
        // when joining fragments.
        if (ext.Length > 0) map["@extension"] = ext;
        return (map, raw);
    }

    /// <summary>
    /// Builds the four Jakarta Faces partial parameters: the firing component, the ids to execute
    /// and the space-separated ids to render. Callers then append the source's own name=value pair,
    /// the form id and the ViewState.
    /// </summary>
    private static List<KeyValuePair<string, string>> Ajax(string source, string execute, string render) =>
    [
        new("jakarta.faces.partial.ajax", "true"),
        new("jakarta.faces.source", source),
        new("jakarta.faces.partial.execute", execute),
        new("jakarta.faces.partial.render", render),
    ];

    /// <summary>
    /// Σύνδεση στο e-ΕΦΚΑ μέσω ΓΓΠΣ: είσοδος εργοδότη όταν υπάρχει ΑΜ εργοδότη, αλλιώς
    /// είσοδος φυσικού προσώπου (απαιτείται Α.Μ.Κ.Α.)· έγκριση OAuth και επιλογή ρόλου.
    /// </summary>
    public async Task LoginAsync(ClientInfo c, CancellationToken ct)
    {
        // Employer login is chosen whenever Ame has non-blank text, and Amka is then ignored. With
        // both blank, the method fails before any network call.
        bool employer = c.Ame.Trim().Length > 0;
        if (!employer && c.Amka.Trim().Length == 0)
            throw new KeaoException(Keao.MsgNoAmka);
        var gate = await GetAsync(Keao.Index, "σελίδα σύνδεσης e-ΕΦΚΑ", ct);
        var doc = Keao.Doc(gate);
        if (employer)
        {
            // HtmlDecode turns &amp; in the href into & before Keao.Resolve builds the absolute
            // URL that is followed.
            var tx = Keao.ById(doc, "social-taxisnet-employer") ?? throw new KeaoException(Keao.Err("δεν βρέθηκε η είσοδος εργοδότη"));
            var txUrl = Keao.Resolve(WebUtility.HtmlDecode(tx.GetAttributeValue("href", "")));
            await GetAsync(txUrl, "είσοδος εργοδότη", ct);
        }
        else
        {
            // The form is found first as an ancestor of the element with that id, then by scanning
            // every form for a descendant with that id. Its action is posted with no fields.
            var form = Keao.ById(doc, "social-external-non-employee")?.Ancestors("form").FirstOrDefault()
                ?? doc.DocumentNode.Descendants("form")
                    .FirstOrDefault(f => f.Descendants().Any(n => n.GetAttributeValue("id", null) == "social-external-non-employee"))
                ?? throw new KeaoException(Keao.Err("δεν βρέθηκε η είσοδος φυσικού προσώπου"));
            var loginUrl = Keao.Resolve(WebUtility.HtmlDecode(form.GetAttributeValue("action", "")));
            await PostFormAsync(loginUrl, [], "είσοδος φυσικού προσώπου", ct);
        }

        // ΓΓΠΣ
        string govPage = await PostFormAsync(Keao.GsisLogin,
            new Dictionary<string, string>
            {
                ["j_username"] = c.TaxisUsername.Trim(),
                ["j_password"] = c.TaxisPassword
            }, "σύνδεση ΓΓΠΣ", ct);
        // A password field still present in the response means the credentials page came back, and
        // this is reported as a login failure.
        if (Keao.ById(Keao.Doc(govPage), "j_password") != null)
            throw new KeaoException(Keao.MsgLogin);

        // έγκριση OAuth· η φόρμα επιλογής ρόλου από την απάντηση της έγκρισης ή της σύνδεσης
        var approved = await PostFormAsync(Keao.GsisAuthorize,
            new Dictionary<string, string> { ["user_oauth_approval"] = "true", ["scope.read"] = "true" },
            "έγκριση ΓΓΠΣ", ct);
        // FormAction signals a missing form with an empty string, hence the two Length checks
        // before giving up.
        string roleUrl = Keao.FormAction(approved, "kc-form-select-role");
        if (roleUrl.Length == 0) roleUrl = Keao.FormAction(govPage, "kc-form-select-role");
        if (roleUrl.Length == 0) throw new KeaoException(Keao.Err("δεν βρέθηκε η επιλογή ρόλου"));
        // Employers send ame with a blank amka, and natural persons the reverse. afm is sent in
        // both cases and every other role field is blank.
        string page = await PostFormAsync(roleUrl, new List<KeyValuePair<string, string>>
        {
            new("role", employer ? "external-employer" : "external-non-employee"),
            new("afm", c.Afm.Trim()),
            new("amka", employer ? "" : c.Amka.Trim()),
            new("pa", ""),
            new("ame", employer ? c.Ame.Trim() : ""),
            new("amoe", ""),
            new("authorizing-afm", ""),
            new("authorizing-contractor-afm", ""),
            new("submit-role-attribute", "Υποβολή")
        }, "επιλογή ρόλου", ct);

        var panel = Keao.ById(Keao.Doc(page), "viewsPanel");
        // A missing panel and a panel without the welcome text are both reported with the same
        // message as bad credentials.
        if (panel == null || !panel.InnerText.Contains("Καλώς ήρθατε"))
            throw new KeaoException(Keao.MsgLogin);
        // This is set only as the last step, so a failed login leaves the previous value of
        // _keaoUrl in place.
        _keaoUrl = Keao.KeaoLink(page)
            ?? throw new KeaoException(Keao.Err("δεν βρέθηκε ο σύνδεσμος ΚΕΑΟ"));
    }

    /// <summary>
    /// Γραμμές πίνακα PrimeFaces: η πρώτη σελίδα από το τρέχον HTML, οι επόμενες με ajax
    /// σελιδοποίηση μέχρι το σύνολο εγγραφών ή μέχρι σελίδα με λιγότερες γραμμές.
    /// </summary>
    internal async Task<List<HtmlNode>> TableAsync(string postUrl, string currentHtml, string tableId,
        string formId, int rowsPerPage, string viewState,
        IEnumerable<KeyValuePair<string, string>>? extra, string step, CancellationToken ct)
    {
        // Rows of the first page come from the HTML already loaded, under the element tableId +
        // "_data".
        var rows = Keao.DataRows(currentHtml, tableId + "_data");
        int? total = Keao.TotalRecords(tableId, currentHtml);
        // Paging stops at once if the total is known and already covered, or if the total is
        // unknown and the page holds fewer than rowsPerPage rows.
        if (total is int t && t <= rows.Count) return rows;
        if (total == null && rows.Count < rowsPerPage) return rows;
        // Pages are numbered from 2, with a hard cap of 200 requests.
        for (int page = 2; page <= 200; page++)
        {
            // With 20 rows per page and a total of 45, pages 2 and 3 are requested (offsets 20 and
            // 40). At page 4 the offset 60 is at least 45, so the loop breaks.
            if (total is int tt && (page - 1) * rowsPerPage >= tt) break;
            var fs = Ajax(tableId, tableId, tableId);
            // PrimeFaces DataTable paging expects the table id as its own value, plus _pagination
            // and a zero-based _first offset with _rows as the page size.
            fs.Add(new(tableId, tableId));
            fs.Add(new(tableId + "_pagination", "true"));
            fs.Add(new(tableId + "_first", ((page - 1) * rowsPerPage).ToString()));
            fs.Add(new(tableId + "_rows", rowsPerPage.ToString()));
            fs.Add(new(tableId + "_skipChildren", "true"));
            fs.Add(new(tableId + "_encodeFeature", "true"));
            fs.Add(new(formId, formId));
            // Extra fields, such as the active tab index, go before the ViewState.
            if (extra != null) fs.AddRange(extra);
            fs.Add(new("jakarta.faces.ViewState", viewState));
            var (map, raw) = await AjaxAsync(postUrl, fs, $"{step}, σελίδα {page}", ct);
            // The total is read from the first ajax response only if the initial HTML did not give
            // one.
            total ??= Keao.TotalRecords(tableId, raw);
            // A missing fragment counts as an empty string, which gives zero rows and ends the
            // loop.
            var data = map.TryGetValue(tableId, out var dh) ? dh : "";
            // A null id makes DataRows treat the fragment itself as the row container.
            var chunk = Keao.DataRows(data, null);
            rows.AddRange(chunk);
            if (chunk.Count < rowsPerPage) break;
        }
        return rows;
    }

    /// <summary>
    /// Σύνδεση, ανάγνωση όλων των φορέων του ΚΕΑΟ και αποσύνδεση σε κάθε περίπτωση.
    /// </summary>
    public async Task<KeaoResult> FetchAsync(ClientInfo c, IProgress<(int Percent, string Text)>? progress,
        CancellationToken ct)
    {
        // The TAXISnet check and the login both run before the try, so a failure there skips the
        // logout in the finally block.
        if (!c.HasTaxis) throw new KeaoException("Ο πελάτης δεν έχει κωδικούς TAXISnet.");
        progress?.Report((0, "Σύνδεση ..."));
        await LoginAsync(c, ct);
        var result = new KeaoResult();

        try
        {
            var listHtml = await GetAsync(_keaoUrl, "σελίδα ΚΕΑΟ", ct);
            string postUrl = Keao.FormAction(listHtml, "amoForm");
            if (postUrl.Length == 0) throw new KeaoException(Keao.Err("δεν βρέθηκε η λίστα φορέων"));
            var listDoc = Keao.Doc(listHtml);
            // A first row starting with "Δεν βρέθηκαν εγγραφές" means there are no agencies. The
            // bare result is then returned without BuildItems or the final progress report,
            // although logout still runs.
            var emptyRow = Keao.ById(listDoc, "amoForm:dt-table_data")?.Descendants("tr").FirstOrDefault();
            if (emptyRow != null && AadeDebts.Clean(emptyRow.InnerText).StartsWith("Δεν βρέθηκαν εγγραφές"))
                return result;
            var list = await TableAsync(postUrl, listHtml, "amoForm:dt-table", "amoForm", 20,
                Keao.ViewState(listHtml), null, "λίστα φορέων", ct);
            // Cells 0 to 3 fill the agency fields, and the fifth cell's button id is what opens
            // the agency. Rows without that button are dropped.
            var agencies = list.Select(tr =>
            {
                var cells = Keao.Cells(tr);
                string Cell(int k) => k < cells.Count ? Keao.CellText(cells[k]) : "";
                string select = cells.Count > 4
                    ? (cells[4].Descendants("button").FirstOrDefault()?.GetAttributeValue("id", "") ?? "")
                    : "";
                return (ag: new KeaoAgency { Amo = Cell(0), Description = Cell(1), Am = Cell(2), Name = Cell(3) }, select);
            }).Where(x => x.select.Length > 0).ToList();

            for (int i = 0; i < agencies.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (agency, selectId) = agencies[i];
                // Progress is scaled into 5 to 95 with integer division. For example, with 4
                // agencies the one at i = 2 reports 5 + 180 / 4 = 50.
                progress?.Report((agencies.Count == 0 ? 50 : 5 + 90 * i / agencies.Count,
                    $"{agency.Amo} - {Keao.CleanAgency(agency.Description)}"));
                // From the second agency on, the list page is reloaded, so each agency starts from
                // a fresh page with its own form action and ViewState.
                if (i > 0)
                {
                    listHtml = await GetAsync(_keaoUrl, "σελίδα ΚΕΑΟ", ct);
                    postUrl = Keao.FormAction(listHtml, "amoForm");
                }
                // A false result means the agency has no debtor menu, and it is left out of the
                // result.
                if (await AgencyAsync(postUrl, listHtml, agency, selectId, ct))
                    result.Agencies.Add(agency);
            }
        }
        finally
        {
            // CancellationToken.None lets logout run even after cancellation. Its errors are
            // swallowed so they do not replace the original exception or result.
            try { await LogoutAsync(CancellationToken.None); } catch { }
        }

        result.BuildItems();
        progress?.Report((100, "Ολοκλήρωση..."));
        return result;
    }

    /// <summary>Άνοιγμα κινήσεων οφειλέτη για έναν φορέα και ανάγνωση των
    /// τριών καρτελών και των πληρωμών.</summary>
    private async Task<bool> AgencyAsync(string postUrl, string page, KeaoAgency a, string button,
        CancellationToken ct)
    {
        // This single ViewState, taken from the list page, is reused for every later request made
        // for this agency.
        string viewState = Keao.ViewState(page);
        var fs = Ajax(button, "@all", "amoForm sidebarUserInfo MenuForm mainContentPanel");
        fs.Add(new(button, button));
        fs.Add(new("amoForm", "amoForm"));
        fs.Add(new("jakarta.faces.ViewState", viewState));
        var (amoMap, _) = await AjaxAsync(postUrl, fs, "επιλογή φορέα " + a.Amo, ct);
        // The menu comes from the MenuForm fragment, or from the whole page if the selection
        // redirected.
        string mainPage = amoMap.TryGetValue("MenuForm", out var mh) ? mh : amoMap.GetValueOrDefault("@page", "");
        var menu = Keao.Menu(mainPage);

        var debtorMenu = Keao.FindMenu(menu, "Κινήσεις Οφειλέτη");
        // Without a "Κινήσεις Οφειλέτη" entry, nothing more is requested and nothing is stored for
        // this agency.
        if (debtorMenu == null) return false;
        var debtorPage = await MenuAsync(postUrl, debtorMenu.Source, viewState, "Κινήσεις Οφειλέτη " + a.Amo, ct);
        a.DebtorId = Keao.HeaderValue(debtorPage, "Ταυτότητα Οφειλέτη:");
        a.Office = Keao.HeaderValue(debtorPage, "Αρμόδιο Υποκ/μα:");
        string txUrl = Keao.FormAction(debtorPage, "debtorTransForm");
        // The debtor form's action is used if present. Otherwise the list's post URL is used.
        string transUrl = txUrl is { Length: > 0 } ? txUrl : postUrl;
        a.ChargesSummary = Keao.Summary(debtorPage, Keao.ChargeLabels);
        // activeIndex 0 goes with every charges paging request, so the server pages the table in
        // the first tab.
        var argsCharges = new[]
        {
            new KeyValuePair<string, string>("debtorTransForm:mainTabView_activeIndex", "0")
        };
        a.Charges = (await TableAsync(transUrl, debtorPage,
            "debtorTransForm:mainTabView:dt-table-1", "debtorTransForm", 20, viewState, argsCharges, "χρεώσεις", ct))
            .Select(Keao.ChargeRow).ToList();

        // Καρτέλα 2 με ajax και mainTabView_contentLoad=true
        string creditsPage = await TabAsync(transUrl, 1, viewState, ct);
        a.CreditsSummary = Keao.Summary(creditsPage, Keao.CreditLabels);
        var argsCredits = new[]
        {
            new KeyValuePair<string, string>("debtorTransForm:mainTabView_activeIndex", "1")
        };
        a.Credits = (await TableAsync(transUrl, creditsPage,
            "debtorTransForm:mainTabView:dt-table-2", "debtorTransForm", 20, viewState, argsCredits, "πιστώσεις", ct))
            .Select(Keao.CreditRow).ToList();

        string settlementsPage = await TabAsync(transUrl, 2, viewState, ct);
        // Ρυθμίσεις και, όπου υπάρχει σύνδεσμος «Δόσεων», η ανάλυση των δόσεών τους
        var argsSettlements = new[]
        {
            new KeyValuePair<string, string>("debtorTransForm:mainTabView_activeIndex", "2")
        };
        var settlementRows = await TableAsync(transUrl, settlementsPage, "debtorTransForm:mainTabView:dt-table-3",
            "debtorTransForm", 20, viewState, argsSettlements, "ρυθμίσεις", ct);
        foreach (var tr in settlementRows)
        {
            var settlement = Keao.SettlementRow(tr);
            // data-ri, which defaults to "0", is the row index used to build the id of this row's
            // action menu. That menu is looked up in the settlements tab HTML.
            string ri = tr.GetAttributeValue("data-ri", "0");
            string menuId = "debtorTransForm:mainTabView:dt-table-3:" + ri + ":actionSelect3_menu";
            string link = Keao.ById(Keao.Doc(settlementsPage), menuId)?
                .Descendants("a").FirstOrDefault(x => AadeDebts.Clean(x.InnerText).Contains("Δόσεων"))
                ?.GetAttributeValue("id", "") ?? "";
            if (link.Length > 0)
            {
                // Clicking the instalments link renders the analysis dialog and its table. Only
                // fragments with ids starting "debtorTransForm:" are then joined to form the HTML
                // passed to TableAsync.
                var fsInst = Ajax(link, link, "debtorTransForm:settlementInstallmentAnalysisDialog debtorTransForm:dt-settlement-installment-analysis");
                fsInst.Add(new(link, link));
                fsInst.Add(new("debtorTransForm:mainTabView_activeIndex", "2"));
                fsInst.Add(new("debtorTransForm", "debtorTransForm"));
                fsInst.Add(new("jakarta.faces.ViewState", viewState));
                var (instMap, _) = await AjaxAsync(transUrl, fsInst, "δόσεις ρύθμισης " + settlement.Decision, ct);
                string fields = string.Concat(instMap
                    .Where(kv => kv.Key.StartsWith("debtorTransForm:"))
                    .Select(kv => kv.Value));
                var argsDialog = new[]
                {
                    new KeyValuePair<string, string>("debtorTransForm:mainTabView_activeIndex", "2")
                };
                // The dialog table is paged 10 rows at a time, with activeIndex 2 kept in every
                // request.
                settlement.Installments = (await TableAsync(transUrl, fields,
                    "debtorTransForm:dt-settlement-installment-analysis", "debtorTransForm", 10, viewState, argsDialog,
                    "δόσεις ρύθμισης", ct)).Select(Keao.InstallmentRow).ToList();
            }
            a.Settlements.Add(settlement);
        }

        // The payments menu is optional. Without it, only the debtor tabs are filled before
        // ApplyRules.
        var pay = Keao.FindMenu(menu, "Πληρωμή");
        if (pay != null)
        {
            string paymentsPage = await MenuAsync(postUrl, pay.Source, viewState, "Πληρωμή/IRIS " + a.Amo, ct);
            a.CovidCode = Keao.CovidCode(paymentsPage);
            string payFormUrl = Keao.FormAction(paymentsPage, "paymentsForm");
            string payUrl = payFormUrl is { Length: > 0 } ? payFormUrl : postUrl;
            // Only the due-instalment rows present on the payments page are read. When the
            // reported total is larger, a warning is attached to the agency instead of paging.
            var dueRows = Keao.DataRows(paymentsPage, "paymentsForm:installmentsTable_data");
            if (Keao.TotalRecords("paymentsForm:installmentsTable", paymentsPage) is int due && due > dueRows.Count)
                a.Warnings.Add("Οι Απαιτητές Δόσεις Ρύθμισης έχουν περισσότερες από μία σελίδες. Η περίπτωση δεν υποστηρίζεται ακόμα, οπότε φαίνονται μόνο οι πρώτες.");
            foreach (var tr in dueRows)
            {
                var dueInstallment = Keao.DueRow(tr);
                // The details control is the first a or button inside the row whose cleaned text
                // contains "Ανάλυση Δόσεων". Rows without one keep empty Details.
                string detailsBtn = tr.Descendants()
                    .FirstOrDefault(n => (n.Name == "a" || n.Name == "button")
                                         && AadeDebts.Clean(n.InnerText).Contains("Ανάλυση Δόσεων"))
                    ?.GetAttributeValue("id", "") ?? "";
                if (detailsBtn.Length > 0)
                {
                    var fsDue = Ajax(detailsBtn, detailsBtn, "paymentsForm:latestUnpaidInstallmentDialog");
                    fsDue.Add(new(detailsBtn, detailsBtn));
                    fsDue.Add(new("paymentsForm", "paymentsForm"));
                    fsDue.Add(new("jakarta.faces.ViewState", viewState));
                    var (dueMap, _) = await AjaxAsync(payUrl, fsDue, "ανάλυση απαιτητών δόσεων", ct);
                    // All returned fragments are joined, and the detail rows are taken from the
                    // dialog table's data element.
                    string fields = string.Concat(dueMap.Values);
                    dueInstallment.Details = Keao.DataRows(fields, "paymentsForm:dt-latest-unpaid-installment_data")
                        .Select(Keao.InstallmentRow).ToList();
                }
                a.DueInstallments.Add(dueInstallment);
            }
            // Current debts outside any settlement are paged 10 rows at a time with no extra
            // fields.
            a.Current = (await TableAsync(payUrl, paymentsPage, "paymentsForm:currentDebtsTable",
                    "paymentsForm", 10, viewState, null, "εκτός ρύθμισης", ct))
                .Select(Keao.CurrentRow).ToList();
        }

        // Rules run only after every table for the agency has been read.
        Keao.ApplyRules(a);
        return true;
    }

    private async Task<string> MenuAsync(string postUrl, string source, string vs, string step, CancellationToken ct)
    {
        // The menu item fires with execute @all. The mainContentPanel fragment is returned, or the
        // full page after a redirect, or "" when neither exists.
        var fs = Ajax(source, "@all", "mainContentPanel MenuForm");
        fs.Add(new(source, source));
        fs.Add(new("MenuForm", "MenuForm"));
        fs.Add(new("jakarta.faces.ViewState", vs));
        var (map, _) = await AjaxAsync(postUrl, fs, step, ct);
        return map.TryGetValue("mainContentPanel", out var h) ? h : map.GetValueOrDefault("@page", "");
    }

    private async Task<string> TabAsync(string url, int i, string vs, CancellationToken ct)
    {
        // The tabChange event with contentLoad=true asks the TabView to send the tab's content.
        // newTab is 1-based, so i = 1 gives tab2 and i = 2 gives tab3.
        var fs = Ajax("debtorTransForm:mainTabView", "debtorTransForm:mainTabView",
            "debtorTransForm:mainTabView");
        fs.Add(new("jakarta.faces.behavior.event", "tabChange"));
        fs.Add(new("jakarta.faces.partial.event", "tabChange"));
        fs.Add(new("debtorTransForm:mainTabView_contentLoad", "true"));
        fs.Add(new("debtorTransForm:mainTabView_newTab",
            $"debtorTransForm:mainTabView:tab{i + 1}"));
        fs.Add(new("debtorTransForm:mainTabView_tabindex", i.ToString()));
        fs.Add(new("debtorTransForm:mainTabView_activeIndex", i.ToString()));
        fs.Add(new("debtorTransForm", "debtorTransForm"));
        fs.Add(new("jakarta.faces.ViewState", vs));
        // Any index other than 1 is labelled as the settlements tab in error messages.
        var (map, _) = await AjaxAsync(url, fs, i == 1 ? "καρτέλα πιστώσεων" : "καρτέλα ρυθμίσεων", ct);
        // Every fragment except "@extension" is joined. After a redirect, this is just the "@page"
        // full page.
        return string.Concat(map.Where(kv => kv.Key != "@extension").Select(kv => kv.Value));
    }

    private async Task LogoutAsync(CancellationToken ct)
    {
        // Nothing is sent if no login has set the ΚΕΑΟ link.
        if (_keaoUrl.Length == 0) return;
        string page = _lastPage.Length > 0 ? _lastPage
            : await GetAsync(_keaoUrl, "αποσύνδεση", ct);
        var doc = Keao.Doc(page);
        var form = Keao.ById(doc, "logoutForm");
        // The logout link is the first anchor in logoutForm whose cleaned text ends with
        // "Αποσύνδεση". If the form or the link is missing, the method returns quietly.
        var link = form?.Descendants("a").FirstOrDefault(a => AadeDebts.Clean(a.InnerText).EndsWith("Αποσύνδεση"));
        if (form == null || link == null) return;
        string id = link.GetAttributeValue("id", "");
        var fs = Ajax(id, "@all", "@all");
        fs.Add(new(id, id));
        fs.Add(new("logoutForm", "logoutForm"));
        fs.Add(new("jakarta.faces.ViewState", Keao.ViewState(page)));
        string url = Keao.FormAction(page, "logoutForm");
        // No request is made when the logout form has no action.
        if (url.Length > 0) await AjaxAsync(url, fs, "αποσύνδεση", ct);
    }
}
