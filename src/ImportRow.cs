/*
 * Holds one customer row read from the import sheet, with its credentials and the messages
 * collected for it. Status is derived from the error and warning lists plus the myDATA check
 * state, and WillImport and StatusText are derived from Status and those same inputs.
 */
using ClosedXML.Excel;

namespace MyDataDocs.Core;

/// <summary>Μία γραμμή του αρχείου εισαγωγής πελατών, με τους ελέγχους της.</summary>
public sealed class ImportRow
{
    public int RowNumber { get; set; }
    public string Afm { get; set; } = "";
    public string Name { get; set; } = "";
    public string UserId { get; set; } = "";
    public string SubscriptionKey { get; set; } = "";
    public string TaxisUsername { get; set; } = "";
    public string TaxisPassword { get; set; } = "";
    public string AmeAmka { get; set; } = "";
    public string Email { get; set; } = "";

    /// <summary>
    /// myDATA needs both the user id and the subscription key. TAXISnet needs a username and a
    /// non-blank password; only the password is trimmed before its check.
    /// </summary>
    public bool HasMyData => UserId.Length > 0 && SubscriptionKey.Length > 0;
    public bool HasTaxisPassword => TaxisPassword.Trim().Length > 0;
    public bool HasTaxis => TaxisUsername.Length > 0 && HasTaxisPassword;

    public bool IsAmka
    {
        get
        {
            // Exactly 11 ASCII digits counts as AMKA. Example: "12345678901" is AMKA, while
            // "1234567890" or an empty field is AME.
            return AmeAmka.Length == 11 && AmeAmka.All(char.IsAsciiDigit);
        }
    }

    /// <summary>ΑΜΚΑ (11 ψηφία)· αλλιώς ΑΜΕ — από το ίδιο πεδίο.</summary>
    public string Amka => IsAmka ? AmeAmka : "";
    /// <summary>
    /// The single field value lands in exactly one of Amka or Ame.
    /// </summary>
    public string Ame => IsAmka ? "" : AmeAmka;

    public ImportAction Action { get; set; }

    public Guid? ExistingId { get; set; }

    public MyDataCheck MyDataCheck { get; set; }

    public List<string> Errors { get; } = [];
    public List<string> ReadErrors { get; } = [];
    public List<string> ReadWarnings { get; } = [];
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// AuthFailed makes a row an error even with no listed errors, and Unverified makes it a
    /// warning. Pending, Ok and NotNeeded on their own leave it Ok.
    /// </summary>
    public ImportStatus Status =>
        Errors.Count > 0 || MyDataCheck == MyDataCheck.AuthFailed ? ImportStatus.Error
        : Warnings.Count > 0 || ReadWarnings.Count > 0 || MyDataCheck == MyDataCheck.Unverified
            ? ImportStatus.Warning : ImportStatus.Ok;

    /// <summary>
    /// An error blocks import whatever the Action is.
    /// </summary>
    public bool WillImport => Status != ImportStatus.Error && Action != ImportAction.Skip;

    public string StatusText
    {
        get
        {
            // Messages run in this order: errors, auth failure, read warnings, warnings, then the
            // check state. "OK" appears only when none apply.
            var all = new List<string>(Errors);
            if (MyDataCheck == MyDataCheck.AuthFailed) all.Add("myDATA: λάθος όνομα χρήστη ή κλειδί");
            all.AddRange(ReadWarnings);
            all.AddRange(Warnings);
            if (MyDataCheck == MyDataCheck.Unverified) all.Add("myDATA: δεν ελέγχθηκε");
            if (MyDataCheck == MyDataCheck.Ok) all.Add("myDATA ✓");
            if (MyDataCheck == MyDataCheck.Pending) all.Add("myDATA: σε αναμονή ελέγχου");
            return all.Count > 0 ? string.Join(" · ", all) : "OK";
        }
    }

    public override string ToString() => $"Γραμμή {RowNumber}: {Name} ({Afm})";
}

public enum ImportAction { Add, Update, Skip }

public enum ImportStatus { Ok, Warning, Error }

/// <summary>NotNeeded first: Validate turns the default into Pending once a row has myDATA keys.</summary>
public enum MyDataCheck { NotNeeded, Pending, Ok, Unverified, AuthFailed }
