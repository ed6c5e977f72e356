// Part of the AADE stand-in (see Program.cs).
namespace MyDataDocs.Stubs;

/// <summary>
/// Sends the fixed hosts the library calls to the stand-in's address (the setting that points the
/// code at this machine), naming the real host in X-Original-Host, and puts the original address
/// back on the request, so cookies and redirects still see the real host names.
/// </summary>
public sealed class StubRedirectHandler(Uri stub, HttpMessageHandler inner) : DelegatingHandler(inner)
{
    public static readonly string[] Hosts =
        ["www1.aade.gr", "login.gsis.gr", "www1.gsis.gr", "oauth2.gsis.gr", "services.e-efka.gov.gr"];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var original = request.RequestUri!;
        if (!Hosts.Contains(original.Host)) return await base.SendAsync(request, ct);
        request.RequestUri = new Uri(stub, original.PathAndQuery);
        request.Headers.TryAddWithoutValidation("X-Original-Host", original.Host);
        try { return await base.SendAsync(request, ct); }
        finally
        {
            request.RequestUri = original;
            request.Headers.Remove("X-Original-Host");
        }
    }
}
