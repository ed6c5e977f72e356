using System.Text.Json;

namespace MyDataDocs.Core;

public sealed class SentEntry
{
    public DateTime At { get; set; }
    public Guid ClientId { get; set; }
    public string ClientName { get; set; } = "";
    public string Kind { get; set; } = "";
    public string To { get; set; } = "";
    public string Subject { get; set; } = "";
    /// <summary>
    /// WasSent matches on these keys, so each key marks its item as already e-mailed to this
    /// client.
    /// </summary>
    public List<string> Keys { get; set; } = new();
}
