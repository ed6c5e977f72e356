namespace MyDataDocs.Core.Tests;

/// <summary>An IProgress that records each report at once, in order (Progress&lt;T&gt; posts them later).</summary>
internal sealed class Recorder<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value) { lock (Items) Items.Add(value); }
}
