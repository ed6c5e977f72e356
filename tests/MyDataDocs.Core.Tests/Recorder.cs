namespace MyDataDocs.Core.Tests;

/// <summary>An IProgress that records each report at once, in order (Progress&lt;T&gt; posts them later).</summary>
internal sealed class Recorder<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value) { lock (Items) Items.Add(value); }
}

/// <summary>Records each request that goes out, as "METHOD url".</summary>
internal sealed class Traffic(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    public List<string> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        lock (Requests) Requests.Add($"{request.Method} {request.RequestUri}");
        return base.SendAsync(request, ct);
    }
}
