namespace MyDataDocs.Core;

/// <summary>
/// Ονόματα των ενοτήτων (modules) που μπορεί να περιέχει μια άδεια.
/// Συμβολοσειρές — όχι enum — ώστε να παραμένουν ευανάγνωστες στην άδεια (JSON).
/// </summary>
public static class Modules
{
    /// <summary>Λήψη εσόδων/εξόδων και μηνιαίου συγκεντρωτικού από το myDATA REST API.</summary>
    public const string MyData = "mydata";

    /// <summary>Οφειλές ΑΑΔΕ και κατάσταση ασφάλισης ΚΕΑΟ.</summary>
    public const string Aade = "aade";

    /// <summary>Μαζικό άνοιγμα PDF από το myDATA.</summary>
    public const string Pdf = "pdf";

    /// <summary>Δικαίωμα στις καταστάσεις myDATA: ενότητα <c>mydata</c> ή <c>pdf</c>.</summary>
    public static bool HasMyDataLists(LicenseInfo l) => l is not null && (l.Has(MyData) || l.Has(Pdf));
}
