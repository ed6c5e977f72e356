/*
 * Plain data models for clients, app settings and single invoice documents, mostly settable
 * properties plus a few derived read-only flags and texts. The Has* flags treat blank or
 * whitespace-only credentials as missing, so callers can gate features on them without checking
 * each field. AppSettings resolves email templates by id and falls back to built-in defaults.
 * DocRecord carries both the document's amounts and the state of its local PDF copy.
 */
namespace MyDataDocs.Core;

/// <summary>Στοιχεία πελάτη: κλειδιά myDATA, κωδικοί TaxisNet, emails, ΑΜΚΑ/ΑΜΕ.</summary>
public sealed class ClientInfo
{
    /// <summary>
    /// Every new instance gets a fresh Guid, while Clone copies the existing one, so a clone still
    /// matches its source by Id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Afm { get; set; } = "";

    public string UserId { get; set; } = "";
    public string SubscriptionKey { get; set; } = "";

    public string TaxisUsername { get; set; } = "";
    public string TaxisPassword { get; set; } = "";

    public string Emails { get; set; } = "";

    public string Amka { get; set; } = "";
    public string Ame { get; set; } = "";
    /// <summary>
    /// Both parts must be non-blank; a UserId with no SubscriptionKey counts as no access.
    /// </summary>
    public bool HasMyData => !string.IsNullOrWhiteSpace(UserId) && !string.IsNullOrWhiteSpace(SubscriptionKey);
    public bool HasTaxis => !string.IsNullOrWhiteSpace(TaxisUsername) && !string.IsNullOrWhiteSpace(TaxisPassword);
    /// <summary>
    /// Needs TaxisNet credentials plus at least one of AMKA or AME that is non-empty after
    /// trimming.
    /// </summary>
    public bool HasKeao => HasTaxis && (Amka.Trim().Length > 0 || Ame.Trim().Length > 0);

    /// <summary>
    /// Shallow copy, but every field is a string, Guid or bool, so editing the copy's properties
    /// leaves the original unchanged.
    /// </summary>
    public ClientInfo Clone() => (ClientInfo)MemberwiseClone();
    public override string ToString() => $"{Name} ({Afm})";
}

/// <summary>Γενικά στοιχεία</summary>
public sealed class AppSettings
{
    /// <summary>Χρήση του δοκιμαστικού περιβάλλοντος αντί του παραγωγικού.</summary>
    public bool UseDevEndpoint { get; set; }

    public string ExportFolder { get; set; } = "";

    /// <summary>Φάκελος για τις αναφορές.</summary>
    public string ReportsFolder { get; set; } = "";

    /// <summary>Κωδικοί TaxisNet.</summary>
    public string GsisUsername { get; set; } = "";
    public string GsisPassword { get; set; } = "";
    public bool HasGsisCredentials => !string.IsNullOrWhiteSpace(GsisUsername) && !string.IsNullOrWhiteSpace(GsisPassword);

    public EmailSettings Email { get; set; } = new();

    /// <summary>Πρότυπα email.</summary>
    public List<EmailTemplate> Templates { get; set; } = EmailTemplates.Defaults();

    /// <summary>
    /// Lookup order is the saved Templates list, then a fresh default with the same id, then the
    /// first default. An id missing from both lists still returns a template.
    /// </summary>
    public EmailTemplate Template(string id)
        => Templates.FirstOrDefault(t => t.Id == id) ?? EmailTemplates.Defaults().FirstOrDefault(t => t.Id == id) ?? EmailTemplates.Defaults()[0];
}

/// <summary>Έγγραφο από το myDATA (έσοδο ή έξοδο).</summary>
public sealed class DocRecord
{
    public DocSide Side { get; set; }
    public string ClientName { get; set; } = "";
    public string ClientAfm { get; set; } = "";

    public string InvoiceType { get; set; } = "";
    /// <summary>Περιγραφή του τύπου παραστατικού.</summary>
    public string InvoiceTypeDescription => InvoiceTypes.Describe(InvoiceType);

    public string Series { get; set; } = "";
    public string Number { get; set; } = "";

    /// <summary>Ημερομηνία έκδοσης.</summary>
    public DateTime? IssueDate { get; set; }

    public string Mark { get; set; } = "";
    /// <summary>UID του παραστατικού στο myDATA.</summary>
    public string Uid { get; set; } = "";

    /// <summary>ΑΦΜ του αντισυμβαλλόμενου.</summary>
    public string CounterpartAfm { get; set; } = "";
    public string? CounterpartName { get; set; }

    /// <summary>Καθαρό ποσό (χωρίς ΦΠΑ).</summary>
    public decimal Net { get; set; }
    public decimal Vat { get; set; }

    /// <summary>Παρακρατούμενοι φόροι.</summary>
    public decimal Withheld { get; set; }
    /// <summary>Κρατήσεις.</summary>
    public decimal Deductions { get; set; }
    /// <summary>
    /// Sum of the two stored amounts, e.g. Withheld 20 plus Deductions 5 gives 25. Gross is stored
    /// and is not computed here.
    /// </summary>
    public decimal Withholdings => Withheld + Deductions;
    public decimal Gross { get; set; }

    public string? CancelledByMark { get; set; }
    /// <summary>
    /// Any non-blank cancelling mark marks the document as cancelled.
    /// </summary>
    public bool IsCancelled => !string.IsNullOrWhiteSpace(CancelledByMark);
    public bool IsCredit => InvoiceTypes.IsCredit(InvoiceType);
    public bool SelfTransmitted { get; set; }

    public bool Checked { get; set; }

    /// <summary>URL του PDF στο myDATA.</summary>
    public string? DownloadUrl { get; set; }

    public bool HasPdfUrl => !string.IsNullOrWhiteSpace(DownloadUrl);
    /// <summary>
    /// A new record starts at PdfState.None, the enum's first value.
    /// </summary>
    public PdfState PdfState { get; set; }

    /// <summary>Τοπική διαδρομή του αποθηκευμένου PDF.</summary>
    public string? PdfPath { get; set; }

    /// <summary>Σημείωση για το PDF.</summary>
    public string? PdfNote { get; set; }

    /// <summary>
    /// Series "A" with Number "12" gives "A-12". A blank series gives just "12".
    /// </summary>
    public string SeriesNumber => string.IsNullOrWhiteSpace(Series) ? Number : Series + "-" + Number;
}

public enum DocSide { Income, Expense }

/// <summary>None first: a new DocRecord has no PDF yet.</summary>
public enum PdfState { None, Received, Downloaded, AlreadyExisted, NoUrl, NotPdf, Failed }
