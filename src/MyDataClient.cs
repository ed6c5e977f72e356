/*
 * Fetches myDATA documents over GET requests that carry the user id and subscription key headers,
 * retrying failures that tend to clear. RequestAllAsync builds each URL with BuildUrl, fetches it
 * through GetWithRetryAsync and parses it with MyDataXml.ParsePage. It follows the continuation
 * keys until none remain, MaxPages is reached or the cursor repeats, waiting PageDelay between
 * pages. GetWithRetryAsync retries 429, 5xx, network errors and timeouts, waiting for Backoff or
 * the server's Retry-After, and turns final failures into MyDataException types. The delay
 * function can be injected so the waits can be replaced.
 */
using System.Net.Http.Headers;

namespace MyDataDocs.Core;

public sealed class MyDataClient
{
    public const string ProductionBaseUrl = "https://mydatapi.aade.gr/myDATA/";
    public const string DevBaseUrl = "https://mydataapidev.aade.gr/";

    public const string EndpointReceived = "RequestDocs";
    public const string EndpointTransmitted = "RequestTransmittedDocs";

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _userId;
    private readonly string _key;
    private readonly ILog _log;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>Initial attempt + retries. 6 attempts ≈ backoff 2+5+10+20+40 ≈ 77 s.</summary>
    public int MaxAttempts { get; init; } = 6;
    public int MaxPages { get; init; } = 500;
    public TimeSpan PageDelay { get; init; } = TimeSpan.FromSeconds(1);
    // 429/5xx usually need seconds-to-minutes, not fractions of a second.
    private static readonly TimeSpan[] Backoff =
        { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(40) };

    public MyDataClient(HttpClient http, string baseUrl, string userId, string subscriptionKey,
        ILog? log = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _http = http;
        _baseUrl = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        _userId = userId.Trim();
        _key = subscriptionKey.Trim();
        _log = log ?? NullLog.Instance;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// Invariant culture keeps '/' as the separator whatever the machine locale; 5 March 2024 gives
    /// "05/03/2024".
    /// </summary>
    public static string FormatDate(DateTime d) => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    internal string BuildUrl(string endpoint, DateTime from, DateTime to, string? npk, string? nrk)
    {
        // EscapeDataString turns the date's '/' into %2F; mark=0 is sent on every request.
        var q = new List<string>
        {
            "mark=0",
            "dateFrom=" + Uri.EscapeDataString(FormatDate(from)),
            "dateTo=" + Uri.EscapeDataString(FormatDate(to)),
        };
        // The first request has no keys; later ones carry the previous page's cursor.
        if (!string.IsNullOrEmpty(npk)) q.Add("nextPartitionKey=" + Uri.EscapeDataString(npk));
        if (!string.IsNullOrEmpty(nrk)) q.Add("nextRowKey=" + Uri.EscapeDataString(nrk));
        return _baseUrl + endpoint + "?" + string.Join("&", q);
    }

    public async Task<List<MyDataPage>> RequestAllAsync(
        string endpoint, DateTime from, DateTime to,
        CancellationToken ct = default, IProgress<string>? progress = null)
    {
        var pages = new List<MyDataPage>();
        string? npk = null, nrk = null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var json = await GetWithRetryAsync(BuildUrl(endpoint, from, to, npk, nrk), endpoint, ct);
            var page = MyDataXml.ParsePage(json);
            pages.Add(page);
            progress?.Report($"{endpoint}: σελίδα {pages.Count} ({page.Invoices.Count} παραστατικά)");
            if (!page.HasMore) break;
            if (pages.Count >= MaxPages)
            {
                _log.Error($"{endpoint}: έφτασε το όριο {MaxPages} σελίδων — τα αποτελέσματα μπορεί να είναι μερικά.", null);
                break;
            }
            // Guard against a service bug that repeats the same cursor: don't loop forever.
            if (page.NextPartitionKey == npk && page.NextRowKey == nrk) break;
            npk = page.NextPartitionKey;
            nrk = page.NextRowKey;
            // The pause falls only between pages, never after the last one.
            await _delay(PageDelay, ct);
        }
        return pages;
    }

    /// <summary>Minimal single-day GET to check Base URL + User ID + Subscription Key.</summary>
    public async Task TestConnectionAsync(CancellationToken ct = default)
    {
        // Both bounds are today so the request stays small; the parsed page is thrown away, and
        // only errors raised as exceptions matter.
        var today = DateTime.Today;
        var json = await GetWithRetryAsync(BuildUrl(EndpointTransmitted, today, today, null, null), EndpointTransmitted, ct);
        MyDataXml.ParsePage(json);
    }

    private async Task<string> GetWithRetryAsync(string url, string endpoint, CancellationToken ct)
    {
        // attempt counts from 0, so with MaxAttempts 6 the request is sent at most 6 times.
        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.TryAddWithoutValidation("aade-user-id", _userId);
                req.Headers.TryAddWithoutValidation("Ocp-Apim-Subscription-Key", _key);
                using var resp = await _http.SendAsync(req, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                // A success status whose body begins with "<errors" still counts as a failure and,
                // not being 429/5xx, throws on the first try.
                if (resp.IsSuccessStatusCode && !body.TrimStart().StartsWith("<errors", StringComparison.OrdinalIgnoreCase))
                    return body;

                // Retry behind failures that are likely to clear up (throttling, server trouble).
                var transient = (int)resp.StatusCode is 429 or >= 500;
                // The hint is added only when the body contains these authentication phrases, and
                // only shows in the generic MyDataException.
                var detail = body.Contains("Αδυναμία πιστοποίησης") || body.Contains("ταυτοποίησης")
                    ? " (Έλεγχος: Base URL + User-id σε πεζούς ελληνικούς χαρακτήρες + Subscription Key — στο dev περιβάλλον απαιτείται VPN)"
                    : "";
                // Non-transient statuses fail on the first try. Transient ones fail once the last
                // attempt is used. Refused credentials and throttling get their own exceptions.
                if (!transient || attempt >= MaxAttempts - 1)
                    throw (int)resp.StatusCode switch
                    {
                        401 or 403 => new MyDataAuthException((int)resp.StatusCode),
                        429 => new MyDataRateLimitException(429),
                        _ => new MyDataException($"{(int)resp.StatusCode} {resp.ReasonPhrase} — {Short(body)}{detail}"),
                    };

                // attempt + 2 is the number of the next try: after the first failure (attempt 0)
                // it logs "2/6".
                _log.Error($"{endpoint}: προσωρινό σφάλμα {(int)resp.StatusCode}, προσπάθεια {attempt + 2}/{MaxAttempts}");
                // The server's Retry-After wins; otherwise attempt 0 waits 2 s and attempt 4 waits
                // 40 s, and higher attempts keep reusing 40 s.
                await _delay(RetryAfter(resp) ?? Backoff[Math.Min(attempt, Backoff.Length - 1)], ct);
            }
            catch (HttpRequestException ex) when (attempt < MaxAttempts - 1)
            {
                _log.Error($"{endpoint}: προσωρινό δίκτυο ({ex.Message}), προσπάθεια {attempt + 2}/{MaxAttempts}");
                await _delay(Backoff[Math.Min(attempt, Backoff.Length - 1)], ct);
            }
            catch (OperationCanceledException e) when (!ct.IsCancellationRequested && e.InnerException is TimeoutException && attempt < MaxAttempts - 1)
            {
                // HttpClient reports its own timeout as a cancellation with an inner
                // TimeoutException; a cancellation asked for by the caller is never retried.
                _log.Error($"{endpoint}: προσωρινό timeout, προσπάθεια {attempt + 2}/{MaxAttempts}");
                await _delay(Backoff[Math.Min(attempt, Backoff.Length - 1)], ct);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                // Reached by a timeout on the last attempt, or any other cancellation the caller
                // did not request.
                throw new MyDataException("Η ζήτηση έληξε (timeout δικτύου/πρότυπου) μετά από επαναλήψεις", ex);
            }
        }
    }

    /// <summary>
    /// A delta is used as is; a date becomes the time left, and a date already past waits 1 s.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage resp)
    {
        var ra = resp.Headers.RetryAfter;
        if (ra?.Delta is { } d) return d;
        if (ra?.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            return wait > TimeSpan.Zero ? wait : TimeSpan.FromSeconds(1);
        }
        return null;
    }

    /// <summary>
    /// Caps the body at 300 characters in error messages.
    /// </summary>
    private static string Short(string s) => s.Length > 300 ? s[..300] + "…" : s;
}
