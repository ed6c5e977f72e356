/*
 * Lists a taxpayer's requests to AADE and their answers. JsonAsync sends each JSON call and
 * retries once with the bearer token on 401 or 403. GetUserAsync fills Vat and that token, and
 * ListAsync sends Vat as transactorVat, so it should run after GetUserAsync or it sends an empty
 * VAT. ListAsync pages through filterMessages, skips repeated messageIds and works out whether
 * page numbers start at zero, then maps each model through ToRequest. Merge folds those requests
 * into the stored list by case number, keeping their history and counting what is new, changed or
 * newly answered.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MyDataDocs.Core;

/// <summary>
/// Η οθόνη «Επικοινωνία με την ΑΑΔΕ»: τα αιτήματα που υποβλήθηκαν στην ΑΑΔΕ και οι
/// απαντήσεις της, με την κατάστασή τους.
/// </summary>
public sealed class AadeRequestsClient : TaxisnetSession
{
    /// <summary>
    /// Base address: every API path below is appended to it, and it is also the login entry URL.
    /// </summary>
    public const string Url = "https://www1.aade.gr/saadekef/eticketaade";
    public const string Answered = "Απαντημένο";

    /// <summary>Μέγεθος σελίδας που ζητάμε από το <c>filterMessages</c>.</summary>
    public const int PageSize = 50;

    /// <summary>Το access token του api-gateway της ΑΑΔΕ (το getUser τ' επιστρέφει).</summary>
    private string? _accessToken;

    /// <summary>
    /// Null until GetUserAsync runs, and an empty string if getUser returned no userVat.
    /// </summary>
    public string? Vat { get; private set; }

    public AadeRequestsClient(HttpClient http) : base(http)
    {
    }

    protected override string LoginEntryUrl => Url;

    /// <summary>
    /// The first attempt carries no Authorization header, and the auth flag makes the token retry
    /// happen at most once. A non-200 reply throws AadeApiException naming the last path segment,
    /// and a 200 body that is not JSON throws as well.
    /// </summary>
    private async Task<JsonNode?> JsonAsync(HttpMethod method, string url, JsonNode? body,
        CancellationToken ct, bool auth = false)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        if (body != null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        if (auth && _accessToken != null)
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _accessToken);
        var (resp, text, _) = await SendFollowAsync(req, ct);
        int code = (int)resp.StatusCode;

        // The retry runs with auth true, so a second 401 or 403 fails this test and falls through
        // to the error below.
        if ((code == 401 || code == 403) && !auth && _accessToken != null)
        {
            // Ξανά με το access token.
            return await JsonAsync(method, url, body?.DeepClone(), ct, auth: true);
        }
        if (code != 200)
        {
            // Example: ".../api/amsmsg/getUser" gives "getUser" for the error text.
            string step = url[(url.LastIndexOf('/') + 1)..];
            throw new AadeApiException($"Η ΑΑΔΕ απάντησε με σφάλμα (HTTP {code}) στο {step}");
        }
        try
        {
            // A body of the JSON literal null parses to null, which callers absorb with
            // null-conditional access.
            return JsonNode.Parse(text);
        }
        catch (JsonException ex)
        {
            throw new AadeApiException("Μη αναμενόμενη απάντηση από την ΑΑΔΕ (όχι JSON)", ex);
        }
    }

    /// <summary>Ο κάτοχος· το getUser δίνει ΑΦΜ και access token.</summary>
    public async Task<string> GetUserAsync(string? expectedAfm, CancellationToken ct)
    {
        var json = await JsonAsync(HttpMethod.Get, Url + "/api/amsmsg/getUser", null, ct);
        // A missing userData, or one that is not an object, throws.
        var ud = json?["userData"] as JsonObject
            ?? throw new AadeApiException("getUser: απρόσμενη απάντηση (λείπει το userData)");
        Vat = ud["userVat"]?.ToString().Trim() ?? "";
        _accessToken = ud["accessToken"]?.ToString();
        var wanted = (expectedAfm ?? "").Trim();
        // The check is skipped when either side is empty. Example: expected " 123 " trims to
        // "123", and with Vat "456" this throws WrongAfmException.
        if (wanted.Length > 0 && Vat.Length > 0 && Vat != wanted)
            throw new WrongAfmException($"Οι κωδικοί TAXISnet ανήκουν σε άλλο ΑΦΜ ({Vat}), όχι στον πελάτη ({wanted})");
        return Vat;
    }

    /// <summary>Φορτίο <c>filterMessages</c> για την πρώτη σελίδα.</summary>
    public static JsonObject FirstPageBody(string vat, int size = PageSize) => new()
    {
        ["pageIndex"] = 0, ["pageSize"] = size,
        ["size"] = size, ["length"] = size, ["start"] = 0,
        ["startDate"] = "", ["endDate"] = "",
        ["representativeRole"] = 0, ["transactorVat"] = vat, ["taxeeVat"] = "",
        ["caseNumber"] = "", ["messageStatus"] = 0,
        ["sortBy"] = "updatedDate", ["sortByDesc"] = true,
    };

    /// <summary>Αντίγραφο του φορτίου για άλλη σελίδα:
    /// <list type="bullet">
    /// <item><c>pageIndex/page/pageNumber</c> — από το μηδέν ή από το ένα, κατά <paramref name="zeroBased"/>.</item>
    /// <item><c>pageSize/size/length</c> — το μέγεθος σελίδας.</item>
    /// <item><c>offset/start</c> — η θέση της πρώτης εγγραφής.</item>
    /// </list></summary>
    public static JsonNode WithPage(JsonNode body, int pageNumber, int size, bool zeroBased = true)
    {
        // Example: page 3 with size 50 gives idx 2 when zero-based, idx 3 when one-based, and
        // start 100.
        var idx = zeroBased ? pageNumber - 1 : pageNumber;
        var start = (pageNumber - 1) * size;
        // Walk builds a new tree instead of editing body, so the first-page body can be reused on
        // every iteration. It replaces matching keys at any depth, including objects inside
        // arrays.
        JsonNode? Walk(JsonNode? n)
        {
            if (n is JsonObject o)
            {
                var r = new JsonObject();
                // Only keys already present get page values. FirstPageBody has pageIndex,
                // pageSize, size, length and start, but no page or offset.
                foreach (var (k, v) in o)
                    r[k] = k switch
                    {
                        "page" or "pageIndex" or "pageNumber" => idx,
                        "size" or "pageSize" or "length" => size,
                        "offset" or "start" => start,
                        _ => Walk(v),
                    };
                return r;
            }
            if (n is JsonArray a)
                return new JsonArray(a.Select(Walk).ToArray());
            return n?.DeepClone();
        }
        return Walk(body) ?? body;
    }

    /// <summary>
    /// Όλα τα αιτήματα του πελάτη, σε όλες τις σελίδες (έως <paramref name="maxPages"/>).
    /// </summary>
    public async Task<List<AadeRequest>> ListAsync(CancellationToken ct, int maxPages = 40)
    {
        var body = FirstPageBody(Vat ?? "");
        var first = await JsonAsync(HttpMethod.Post, Url + "/api/amsmsg/filterMessages", body, ct);
        var models = Models(first);
        // pageCount is parsed from its text, and a missing or non-numeric value means a single
        // page.
        int pages = first?["pageCount"] is { } pc && int.TryParse(pc.ToString(), out var p) ? p : 1;
        // Models with no messageId all map to "" and so share one key.
        var seen = models.Select(m => Str(m, "messageId")).ToHashSet();

        // true: pageIndex αριθμημένο από το μηδέν (0, 1, ...)
        // → η 2η σελίδα είναι με pageIndex=1· false: η 2η σελίδα είναι με pageIndex=2.
        bool zeroBased = true;
        // Page 1 has already been fetched.
        int page = 2;
        // Example: pageCount 120 with maxPages 40 fetches pages 2 through 40.
        while (page <= Math.Min(pages, maxPages))
        {
            ct.ThrowIfCancellationRequested();
            var next = Models(await JsonAsync(HttpMethod.Post, Url + "/api/amsmsg/filterMessages",
                WithPage(body, page, PageSize, zeroBased), ct));
            // If the server ignores the page fields and returns page 1 again, nothing here is
            // fresh.
            var fresh = next.Where(m => !seen.Contains(Str(m, "messageId"))).ToList();
            if (fresh.Count == 0)
            {
                // If page 2 sent with zero-based index 1 gives nothing new, the same page is
                // retried once with one-based index 2. The continue skips page++. Any later empty
                // result ends the loop.
                if (zeroBased && page == 2)
                {
                    zeroBased = false;
                    continue;
                }
                break; // άδεια σελίδα
            }
            models.AddRange(fresh);
            foreach (var m in fresh)
                seen.Add(Str(m, "messageId"));
            page++;
        }
        return models.Select(ToRequest).ToList();
    }

    /// <summary>
    /// A missing or non-array entityModels gives an empty list, and non-object elements are
    /// dropped.
    /// </summary>
    private static List<JsonObject> Models(JsonNode? n) =>
        (n?["entityModels"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];

    private static string Str(JsonObject o, string k) => o[k]?.ToString() ?? "";

    internal static AadeRequest ToRequest(JsonObject m)
    {
        // Missing fields become empty strings.
        string Field(string k) => Str(m, k).Trim();
        // Subject is the first non-blank of the three fields in this order, or empty if all are
        // blank.
        var topic = new[] { "diadikasiaText", "thematicalGroupText", "processGroupText" }
            .Select(Field).FirstOrDefault(x => x.Length > 0) ?? "";
        return new AadeRequest
        {
            CaseNumber = Field("caseNumber").Length > 0 ? Field("caseNumber") : Field("messageId"),
            MessageId = Field("messageId"),
            Subject = topic,
            Category = string.Join(" / ",
                new[] { Field("orgGroupText"), Field("idSubDepartmentAitimatosText") }
                    .Where(x => x.Length > 0)),
            Submitted = Field("submittedDate"),
            Updated = Field("updatedDate"),
            Status = Field("messageStatusText"),
            MessageText = Field("messageText"),
            AnswerText = Field("answerText"),
            Taxee = string.Join(" ", new[] { Field("taxeeVat"), Field("taxeeName") }.Where(x => x.Length > 0)),
        };
    }

    /// <summary>Συνενώνει τα αποθηκευμένα αιτήματα με τα φρέσκα και μετρά νέα, αλλαγμένα και νέες απαντήσεις.</summary>
    public static (List<AadeRequest> All, int New, int Changed, int NewAnswered) Merge(
        IReadOnlyList<AadeRequest>? stored, IReadOnlyList<AadeRequest> fresh, DateTime now)
    {
        // When stored is null this is the first run: unseen requests get an empty flag and are not
        // counted as new.
        bool first = stored == null;
        // Stored case numbers must be unique, or ToDictionary throws ArgumentException.
        var byCase = (stored ?? Array.Empty<AadeRequest>()).ToDictionary(r => r.CaseNumber);
        int nNew = 0, nChanged = 0, nAnswered = 0;
        foreach (var r in fresh)
        {
            if (byCase.TryGetValue(r.CaseNumber, out var old))
            {
                // A known case keeps its first-seen time, flag and previous status history from
                // the stored copy.
                r.FirstSeen = old.FirstSeen;
                r.Flag = old.Flag;
                r.PrevStatus = old.PrevStatus;
                r.StatusChangedAt = old.StatusChangedAt;
                // Statuses are compared trimmed. On a change, a "new" flag stays "new" rather than
                // becoming "changed".
                if (old.Status.Trim() != r.Status.Trim())
                {
                    r.PrevStatus = old.Status;
                    r.StatusChangedAt = now;
                    if (r.Flag != "new") r.Flag = "changed";
                    nChanged++;
                    // Counted as newly answered only when the status changed and the fresh
                    // request's IsAnswered holds.
                    if (r.IsAnswered) nAnswered++;
                }
            }
            else
            {
                r.FirstSeen = now;
                r.Flag = first ? "" : "new";
                if (!first) nNew++;
            }
            r.LastSeen = now;
            // The fresh request replaces the stored one. Stored requests missing from fresh stay
            // in the result with their old LastSeen.
            byCase[r.CaseNumber] = r;
        }
        // Flagged requests come first, then by Updated and Submitted descending, compared as text
        // rather than parsed dates.
        var all = byCase.Values
            .OrderByDescending(r => r.Flag.Length > 0)
            .ThenByDescending(r => r.Updated)
            .ThenByDescending(r => r.Submitted)
            .ToList();
        return (all, nNew, nChanged, nAnswered);
    }
}
