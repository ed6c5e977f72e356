using System.Collections.Concurrent;
using System.Text.Json;

namespace MyDataDocs.Core;

/// <summary>
/// Persistent AFM→name cache, stored as a JSON object. Names are stable, so each
/// AFM needs to be asked only once. Thread-safe.
/// </summary>
public sealed class AfmNameCache
{
    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, string> _map;

    /// <param name="path">Cache file; a JSON object of AFM → name.</param>
    public AfmNameCache(string path)
    {
        _path = path;
        _map = new(StringComparer.Ordinal);
        try
        {
            // A missing file leaves the empty map. A file holding JSON null deserializes to null
            // and also falls back to an empty map.
            if (File.Exists(path))
                _map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                       ?? new(StringComparer.Ordinal);
        }
        catch { _map = new(StringComparer.Ordinal); }   // corrupt cache → start empty
    }

    public int Count { get { lock (_gate) return _map.Count; } }

    /// <summary>
    /// Keys are trimmed on both read and write, so " 123456783" and "123456783" share one entry.
    /// </summary>
    public bool TryGet(string afm, out string name)
    { lock (_gate) return _map.TryGetValue(afm.Trim(), out name!); }

    public void Set(string afm, string name)
    { lock (_gate) _map[afm.Trim()] = name.Trim(); }

    /// <summary>Atomic write (temp + move) — a crash mid-save must not truncate the cache.</summary>
    public void Save()
    {
        // The lock spans the whole write. No Set can change the map during serialization, and two
        // Saves cannot race on the same .tmp file.
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // The temp file sits beside the target, so the move replaces it in one step. If
            // writing fails, the previous cache file stays intact.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_map, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _path, overwrite: true);
        }
    }
}

/// <summary>
/// Resolves missing counterpart names against ΓΓΠΣ and keeps them in an
/// <see cref="AfmNameCache"/>.
/// </summary>
public sealed class AfmNameResolver
{
    private readonly AfmNameCache _cache;
    private readonly Func<string, CancellationToken, Task<string?>> _lookup;
    private readonly ILog _log;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public string? LastWarning { get; private set; }

    public AfmNameResolver(AfmNameCache cache, Func<string, CancellationToken, Task<string?>> lookup,
                           ILog? log = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _cache = cache;
        _lookup = lookup;
        _log = log ?? NullLog.Instance;
        // The delay is injectable and defaults to Task.Delay.
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// Fills in the documents' missing counterpart names: from the cache, else from ΓΓΠΣ, asking
    /// each AFM once with a short pause between asks. An error for one AFM is logged and the
    /// asking goes on; a fatal one (credentials, limits) stops it and is kept in LastWarning. The
    /// names found are cached, and the cache saved, either way.
    /// </summary>
    public async Task ResolveAsync(IReadOnlyList<DocRecord> docs, CancellationToken ct = default)
    {
        LastWarning = null;
        var missing = docs.Where(d => string.IsNullOrWhiteSpace(d.CounterpartName)).ToList();
        var ask = missing.Where(NeedsAsk).Select(d => d.CounterpartAfm).Distinct().ToList();
        for (var i = 0; i < ask.Count; i++)
        {
            // The registry limits how fast one user may ask.
            if (i > 0) await _delay(TimeSpan.FromMilliseconds(500), ct);
            try
            {
                var name = await _lookup(ask[i], ct);
                if (!string.IsNullOrWhiteSpace(name)) _cache.Set(ask[i], name);
            }
            catch (GsisException ex)
            {
                _log.Error($"ΓΓΠΣ: ΑΦΜ {ask[i]}", ex);
                if (ex.IsFatal)
                {
                    LastWarning = ex.Message;
                    break;
                }
            }
        }
        _cache.Save();
        foreach (var d in missing)
            if (_cache.TryGet(d.CounterpartAfm, out var name)) d.CounterpartName = name;
    }

    /// <summary>
    /// Greek AFM check: nine digits, the 9th being the check digit over the first
    /// eight (weights 2^8 … 2^1, then % 11 % 10).
    /// </summary>
    public static bool IsValidGreekAfm(string afm)
    {
        if (afm is null || afm.Length != 9 || !afm.All(char.IsAsciiDigit))
            return false;
        if (afm == "000000000")                       // passes the checksum but is no real AFM
            return false;

        var sum = 0;
        for (var i = 0; i < 8; i++)
            sum += (afm[i] - '0') << (8 - i);         // digit0*2^8 … digit7*2^1
        // The final % 10 turns a remainder of 10 into check digit 0.
        return sum % 11 % 10 == afm[8] - '0';
    }

    /// <summary>
    /// A counterpart is asked for only when its AFM is not cached yet and is well-formed.
    /// </summary>
    private bool NeedsAsk(DocRecord d) =>
        !_cache.TryGet(d.CounterpartAfm, out _) && IsValidGreekAfm(d.CounterpartAfm);
}
