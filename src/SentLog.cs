namespace MyDataDocs.Core;

/// <summary>The record of every e-mail that was sent.</summary>
public sealed class SentLog
{
    public List<SentEntry> Entries { get; set; } = new();

    /// <summary>True if that client already got an e-mail logged under that key.</summary>
    public bool WasSent(Guid clientId, string key) =>
        Entries.Any(e => e.ClientId == clientId && e.Keys.Contains(key));

    /// <summary>
    /// Stamped with local time. Recipients are flattened into one comma-separated string, and the
    /// keys are copied into a new list.
    /// </summary>
    public void Add(OutgoingEmail e) => Entries.Add(new SentEntry
    {
        At = DateTime.Now,
        ClientId = e.ClientId,
        ClientName = e.ClientName,
        Kind = e.Kind,
        To = string.Join(", ", e.To),
        Subject = e.Subject,
        Keys = e.LogKeys.ToList(),
    });
}
