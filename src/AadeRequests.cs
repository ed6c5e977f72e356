using System.Text.Json;

namespace MyDataDocs.Core;

// Ένα αίτημα φορολογούμενου στην πύλη της ΑΑΔΕ, όπως το παρακολουθεί το πρόγραμμα.
public sealed class AadeRequest
{
    /// <summary>
    /// CaseNumber is the key, so two requests with the same number are treated as one.
    /// </summary>
    public string CaseNumber { get; set; } = "";   // α.α. αίτησης - κλειδί
    public string MessageId   { get; set; } = "";
    public string Subject    { get; set; } = "";
    public string Category   { get; set; } = "";
    public string Submitted  { get; set; } = "";   // ημερομηνία καταχώρισης
    public string Updated    { get; set; } = "";   // τελευταία ενημέρωση
    public string Status     { get; set; } = "";   // κατάσταση, π.χ. Απαντημένο
    public string MessageText { get; set; } = "";  // κείμενο μηνύματος
    public string AnswerText  { get; set; } = "";  // κείμενο απάντησης
    public string Taxee      { get; set; } = "";
    public string Flag       { get; set; } = "";

    // Προηγούμενη κατάσταση και πότε άλλαξε.
    public string? PrevStatus { get; set; }
    public DateTime? StatusChangedAt { get; set; }
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }

    /// <summary>
    /// This is an exact match after trimming. Any other wording or letter case counts as not
    /// answered.
    /// </summary>
    public bool IsAnswered => Status.Trim() == AadeRequestsClient.Answered;
}

/// <summary>
/// WrongAfmException derives from AadeApiException, so handlers for AadeApiException also catch it.
/// For example, AadeApiReportRunner puts its message in res.Message.
/// </summary>
public sealed class WrongAfmException(string message) : AadeApiException(message);
