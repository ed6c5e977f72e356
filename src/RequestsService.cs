using System.Text.Json;

namespace MyDataDocs.Core;

/// <summary>Per-client cached request list.</summary>
public sealed class ClientRequests
{
    /// <summary>
    /// Status and Message describe the run at LastRun as a whole, not each item.
    /// </summary>
    public List<AadeRequest> Items { get; set; } = new();
    public DateTime? LastRun { get; set; }
    public string Status { get; set; } = ""; // "ok" | "error"
    public string Message { get; set; } = "";
}

public sealed class RequestsData
{
    /// <summary>Keyed by client Id.</summary>
    public Dictionary<Guid, ClientRequests> Clients { get; set; } = new();
}
