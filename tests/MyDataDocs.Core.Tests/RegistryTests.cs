/*
 * Runs AfmNameResolver on the March 2025 documents fetched from the server's myDATA endpoint, with
 * a lookup that wraps GsisClient.GetNameAsync. The lookup records each asked AFM in _asked, and a
 * delay callback counts pauses instead of waiting. Names go into an AfmNameCache file that
 * persists between resolvers in one test, so a second resolver sees the first one's results. The
 * tests check which AFMs are asked, which names are filled, the cache size and the warning left
 * after a refused login.
 */
using MyDataDocs.Core;
using MyDataDocs.Stubs;

namespace MyDataDocs.Core.Tests;

/// <summary>Job 4: AfmNameResolver with a GsisClient as its lookup, against the stand-in's registry.</summary>
public sealed class RegistryTests : IDisposable
{
    /// <summary>
    /// The cache file lives in its own temporary directory, which Dispose deletes entirely.
    /// </summary>
    private readonly string _cacheFile = Path.Combine(Directory.CreateTempSubdirectory("afm").FullName, "afm_names.json");
    private readonly List<string> _asked = [];
    private int _pauses;

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_cacheFile)!, true);

    private AfmNameResolver Resolver(StubServer stub, string password = "Rg#2025")
    {
        var gsis = new GsisClient(stub.CreateClient(), "RGUSER01", password);
        // The AFM is recorded before the lookup runs, so refused lookups are counted too.
        return new AfmNameResolver(new AfmNameCache(_cacheFile), (afm, ct) => { _asked.Add(afm); return gsis.GetNameAsync(afm, ct); },
            delay: (_, _) => { _pauses++; return Task.CompletedTask; });
    }

    /// <summary>
    /// Fetches with an empty ClientInfo and a delay that returns immediately.
    /// </summary>
    private static async Task<List<DocRecord>> Docs(StubServer stub) =>
        (await DocService.FetchAsync(new MyDataClient(stub.CreateClient(), stub.Address + "myDATA", "alfa-mydata",
            "7f3c9a21b04e4d8c9e5aa1c2d3e4f501", delay: (_, _) => Task.CompletedTask),
            new ClientInfo(), new DateTime(2025, 3, 1), new DateTime(2025, 3, 31))).All.ToList();

    private static string? Name(List<DocRecord> docs, string mark) => docs.Single(d => d.Mark == mark).CounterpartName;

    [Fact]
    public async Task Missing_names_are_asked_once_cached_and_filled()
    {
        await using var stub = await AadeDebtsTests.Stub();
        var docs = await Docs(stub);
        var resolver = Resolver(stub);

        await resolver.ResolveAsync(docs);

        // Five distinct AFMs are asked once each, in this order, with four pauses between the five
        // asks.
        Assert.Equal(["998877666", "800123456", "044321099", "123456783", "999999993"], _asked);
        Assert.Equal(4, _pauses);
        Assert.Equal("ΔΕΛΤΑ ΤΕΧΝΙΚΗ ΕΠΕ", Name(docs, "400002"));
        Assert.Equal("ΓΑΜΜΑ ΟΕ", Name(docs, "400011"));
        // Documents whose lookup gave no name keep a null CounterpartName.
        Assert.Null(Name(docs, "400012"));
        Assert.Null(Name(docs, "400006"));
        Assert.Null(resolver.LastWarning);
        // A fresh cache over the same file holds four entries, so one of the five asked AFMs was
        // not stored.
        Assert.Equal(4, new AfmNameCache(_cacheFile).Count);
    }

    [Fact]
    public async Task A_second_run_on_the_same_cache_asks_only_what_it_lacks()
    {
        await using var stub = await AadeDebtsTests.Stub();
        await Resolver(stub).ResolveAsync(await Docs(stub));
        _asked.Clear();

        var again = await Docs(stub);
        await Resolver(stub).ResolveAsync(again);

        // Only the AFM missing from the cache is asked again, and this time its name is filled in.
        Assert.Equal(["999999993"], _asked);
        Assert.Equal("ΕΨΙΛΟΝ ΑΓΡΟΤΙΚΗ ΜΟΝΟΠΡΟΣΩΠΗ ΙΚΕ", Name(again, "400005"));
    }

    [Fact]
    public async Task A_wrong_registry_password_stops_after_the_first_ask()
    {
        await using var stub = await AadeDebtsTests.Stub();
        var docs = await Docs(stub);
        var resolver = Resolver(stub, "wrong");

        await resolver.ResolveAsync(docs);

        // A refused registry login stops the lookups after the first AFM. The registry message is
        // kept as LastWarning, no name is filled, and the cache file is still written.
        Assert.Equal(["998877666"], _asked);
        Assert.Equal("ΓΓΠΣ: Ο χρήστης δεν έχει πιστοποιηθεί.", resolver.LastWarning);
        Assert.Null(Name(docs, "400002"));
        Assert.True(File.Exists(_cacheFile));
    }
}
