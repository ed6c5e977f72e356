// Stand-in for the services MyDataDocs.Core calls, none of which can be reached from here: the
// TAXISnet/GSIS sign-in (a plain one), the AADE debts pages, myDATA REST, the providers' PDF links,
// the GSIS registry SOAP service, the AADE requests API, the monthly-report API, e-EFKA KEAO and an
// SMTP server (StubSmtp). It is written from what the library sends and reads, not from any real
// service, and builds every answer from its JSON data file (data.json beside it, or a file given as
// argument).
//
//   dotnet run --project stubs/Aade -- --urls http://127.0.0.1:5080 [data.json]
//
// The library calls fixed https:// hosts; StubRedirectHandler sends those to this server.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace MyDataDocs.Stubs;

public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app, StubData data)
    {
        _app = app;
        Data = data;
    }

    /// <summary>The data the answers are built from; a test may change it between calls.</summary>
    public StubData Data { get; }

    /// <summary>Where the server listens, e.g. http://127.0.0.1:5080/.</summary>
    public Uri Address => new(_app.Services.GetRequiredService<IServer>().Features
        .Get<IServerAddressesFeature>()!.Addresses.First() + "/");

    public static async Task<StubServer> StartAsync(StubData data, string[]? args = null)
    {
        var builder = WebApplication.CreateSlimBuilder(args ?? []);
        if (args is null) builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton(new StubState(data));
        var app = builder.Build();
        Routes.Map(app);
        await app.StartAsync();
        return new StubServer(app, data);
    }

    /// <summary>The redirect handler over a handler as the library wants it: no redirects, no cookies.</summary>
    public StubRedirectHandler CreateHandler() =>
        new(Address, new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false });

    /// <summary>An HttpClient as the library wants it, over the redirect handler.</summary>
    public HttpClient CreateClient() => new(CreateHandler());

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public static async Task Main(string[] args)
    {
        var file = args.FirstOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                   ?? Path.Combine(AppContext.BaseDirectory, "data.json");
        var data = StubData.Load(file);
        await using var server = await StartAsync(data, args.Where(a => a != file).ToArray());
        Console.WriteLine($"Stand-in on {server.Address} with {file}");
        await using var smtp = StubSmtp.Start(data.Smtp, data.Smtp.SslPort, data.Smtp.StartTlsPort);
        Console.WriteLine($"SMTP on localhost: {smtp.SslPort} (TLS), {smtp.StartTlsPort} (STARTTLS)");
        // Until Ctrl+C or SIGTERM.
        await server._app.WaitForShutdownAsync();
    }
}

/// <summary>The data and the sessions, tickets and tokens the server hands out.</summary>
public sealed class StubState(StubData data)
{
    public StubData Data { get; } = data;
    /// <summary>Session or ticket id → AFM of the signed-in taxpayer.</summary>
    public ConcurrentDictionary<string, string> Sessions { get; } = new();
    public ConcurrentDictionary<string, EfkaSession> Efka { get; } = new();
    public ConcurrentDictionary<string, OAuthSession> OAuth { get; } = new();

    public string Open(string kind, string afm)
    {
        var id = NewId();
        Sessions[kind + ":" + id] = afm;
        return id;
    }

    /// <summary>A fresh random id for a session, ticket, token or view.</summary>
    public static string NewId() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

    public Taxpayer? Find(string kind, string? id) =>
        id is not null && Sessions.TryGetValue(kind + ":" + id, out var afm) ? Data.ByAfm(afm) : null;

    /// <summary>A one-time id: found once, then gone.</summary>
    public Taxpayer? Take(string kind, string? id) =>
        id is not null && Sessions.TryRemove(kind + ":" + id, out var afm) ? Data.ByAfm(afm) : null;
}
