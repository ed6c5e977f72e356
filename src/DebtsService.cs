using System.Text.Json;

namespace MyDataDocs.Core;

/// <summary>
/// One line per debts check. Source tells an automatic run from a manual one.
/// </summary>
public sealed class DebtsHistoryEntry
{
    public DateTime At { get; set; }
    public string Source { get; set; } = ""; // "auto" | "manual"
    public string Status { get; set; } = "";  // "ok" | "error"
    public decimal Total { get; set; }
    public int Count { get; set; }
    public int New { get; set; }
}

public sealed class ClientDebts
{
    public DebtsResult? Last { get; set; }
    public List<DebtsHistoryEntry> History { get; set; } = new();
    public string Status { get; set; } = ""; // "ok" | "error"
    public string Message { get; set; } = "";

    // Οφειλές ΚΕΑΟ.
    public KeaoResult? Keao { get; set; }
    /// <summary>
    /// KEAO debts keep their own status and message, so one check can fail while the other
    /// succeeds.
    /// </summary>
    public string KeaoStatus { get; set; } = ""; // "ok" | "error"
    public string KeaoMessage { get; set; } = "";
}

public sealed class DebtsData
{
    /// <summary>Keyed by client Id.</summary>
    public Dictionary<Guid, ClientDebts> Clients { get; set; } = new();
}
