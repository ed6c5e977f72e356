using System.Text.RegularExpressions;

namespace MyDataDocs.Core;

/// <summary>
/// Σβήνει όλα τα μυστικά πριν γραφτεί οτιδήποτε στο αρχείο καταγραφής.
///
/// Δύο επίπεδα: τιμή κατά τιμή (όλα όσα έχουν καταχωριστεί ως μυστικά) και
/// κανόνας για οποιαδήποτε τιμή κεφαλίδας/πεδίου που μοιάζει με μυστικό.
/// </summary>
public sealed class Redactor
{
    private readonly HashSet<string> _secrets = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>Καταχωρίστε κλειδιά/κωδικούς πριν από κάθε HTTP αίτημα.</summary>
    public void Register(params string?[] secrets)
    {
        lock (_gate)
        {
            foreach (string? s in secrets)
                if (!string.IsNullOrWhiteSpace(s) && s.Trim().Length >= 3) _secrets.Add(s.Trim()); // πολύ μικρά δεν είναι μυστικά, είναι κείμενο
        }
    }

    // Κεφαλίδες/πεδία που μεταφέρουν πιστοποιήσεις ή κωδικό πρόσβασης
    private static readonly Regex Named = new(
        @"(?i)(aade-user-id|ocp-apim-subscription-key|subscription[-_ ]?key|password|wsse:Password|wsse:Username|user[-_ ]?id)(\s*[:=>]\s*""?)([^\s""<&;,]+)",
        RegexOptions.Compiled);

    public string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        string output = text;

        string[] all;
        // The snapshot is taken under the lock so concurrent Register calls cannot change the set
        // mid-loop. Longest first, so "abc123" is masked whole instead of "abc" leaving "***123".
        lock (_gate) all = _secrets.OrderByDescending(s => s.Length).ToArray();
        foreach (string s in all) output = output.Replace(s, "***", StringComparison.Ordinal);

        // Keeps the name and separator and masks only the value, e.g. "password=xyz;" becomes
        // "password=***;".
        output = Named.Replace(output, m => m.Groups[1].Value + m.Groups[2].Value + "***");
        return output;
    }
}
