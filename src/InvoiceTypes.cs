/*
 * Turns invoice-type codes into display text and classifies them. Describe and Label read the
 * Descriptions table, IsCredit checks the fixed CreditTypes set, and IsExpenseSide matches the
 * code's block prefix. Every method trims the code before checking it. All tables are static and
 * only read, so any call order works.
 */
namespace MyDataDocs.Core;

/// <summary>
/// The §8.3 invoice-type vocabulary: the code's human reading for the UI, the credit-note
/// set, and the expense-side rule (the 3.x, 13.x, 14.x, 15.x, 16.x and 17.x blocks).
/// </summary>
public static class InvoiceTypes
{
    /// <summary>Human reading of a §8.3 code; the code itself for an unknown code, "" for null.</summary>
    public static string Describe(string? code) =>
        code is null ? "" : Descriptions.TryGetValue(code.Trim(), out var d) ? d : code;

    /// <summary>Credit notes; false for blank/null.</summary>
    public static bool IsCredit(string? code) =>
        code is not null && CreditTypes.Contains(code.Trim());

    /// <summary>Expense-side invoice types, matched by their block prefix; false for blank/null.</summary>
    public static bool IsExpenseSide(string? code)
    {
        // Checked before Trim, so null, empty and whitespace-only codes return false without
        // throwing.
        if (string.IsNullOrWhiteSpace(code))
            return false;
        var trimmed = code.Trim();
        // Prefixes are tested in array order and the first hit returns. For example, "13.31" fails
        // "3." because StartsWith only looks at the start, then matches "13.".
        foreach (var prefix in ExpenseSidePrefixes)
            if (trimmed.StartsWith(prefix, StringComparison.Ordinal))
                return true;
        // Unknown blocks such as "1.1" or "99.9" fall through to false.
        return false;
    }

    /// <summary>
    /// The trailing dot in each prefix keeps "3." from matching codes such as "30.1" or "31.2".
    /// </summary>
    private static readonly string[] ExpenseSidePrefixes = { "3.", "13.", "14.", "15.", "16.", "17." };

    /// <summary>Code + description for the UI dropdown; blank shows "".</summary>
    public static string Label(string? code) =>
        string.IsNullOrWhiteSpace(code) ? "" : $"{code} {Describe(code)}";

    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "1.10" is a different key from "1.1". Describe
    /// trims only for the lookup: an unknown " 99.9 " comes back untrimmed, and Label then shows it
    /// twice as " 99.9   99.9 ".
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions = new()
    {
        ["1.1"] = "Τιμολόγιο Πώλησης",
        ["1.2"] = "Τιμολόγιο Πώλησης / Ενδοκοινοτικές Παραδόσεις",
        ["1.3"] = "Τιμολόγιο Πώλησης / Παραδόσεις Τρίτων Χωρών",
        ["1.4"] = "Τιμολόγιο Πώλησης / Πώληση για Λογαριασμό Τρίτων",
        ["1.5"] = "Τιμολόγιο Πώλησης / Εκκαθάριση Πωλήσεων Τρίτων - Αμοιβή από Πωλήσεις Τρίτων",
        ["1.6"] = "Τιμολόγιο Πώλησης / Συμπληρωματικό Παραστατικό",
        ["2.1"] = "Τιμολόγιο Παροχής",
        ["2.2"] = "Τιμολόγιο Παροχής / Ενδοκοινοτική Παροχή Υπηρεσιών",
        ["2.3"] = "Τιμολόγιο Παροχής / Παροχή Υπηρεσιών σε λήπτη Τρίτης Χώρας",
        ["2.4"] = "Τιμολόγιο Παροχής / Συμπληρωματικό Παραστατικό",
        ["3.1"] = "Τίτλος Κτήσης (μη υπόχρεος Εκδότης)",
        ["3.2"] = "Τίτλος Κτήσης (άρνηση έκδοσης από υπόχρεο Εκδότη)",
        ["5.1"] = "Πιστωτικό Τιμολόγιο / Συσχετιζόμενο",
        ["5.2"] = "Πιστωτικό Τιμολόγιο / Μη Συσχετιζόμενο",
        ["6.1"] = "Στοιχείο Αυτοπαράδοσης",
        ["6.2"] = "Στοιχείο Ιδιοχρησιμοποίησης",
        ["7.1"] = "Συμβόλαιο - Έσοδο",
        ["8.1"] = "Ενοίκια - Έσοδο",
        ["8.2"] = "Τέλος ανθεκτικότητας κλιματικής κρίσης",
        ["8.4"] = "Απόδειξη Είσπραξης POS",
        ["8.5"] = "Απόδειξη Επιστροφής POS",
        ["8.6"] = "Δελτίο Παραγγελίας Εστίασης",
        ["9.1"] = "Δελτίο Αποστολής Συσχετιζόμενο",
        ["9.2"] = "Συγκεντρωτικό Δελτίο Αποστολής",
        ["9.3"] = "Δελτίο Αποστολής",
        ["10.1"] = "Δελτίο Ποσοτικής Παραλαβής Συσχετιζόμενο",
        ["10.2"] = "Δελτίο Ποσοτικής Παραλαβής Μη Συσχετιζόμενο",
        ["11.1"] = "ΑΛΠ",
        ["11.2"] = "ΑΠΥ",
        ["11.3"] = "Απλοποιημένο Τιμολόγιο",
        ["11.4"] = "Πιστωτικό Στοιχ. Λιανικής",
        ["11.5"] = "Απόδειξη Λιανικής Πώλησης για Λογ/σμό Τρίτων",
        ["13.1"] = "Έξοδα - Αγορές Λιανικών Συναλλαγών ημεδαπής / αλλοδαπής",
        ["13.2"] = "Παροχή Λιανικών Συναλλαγών ημεδαπής / αλλοδαπής",
        ["13.3"] = "Κοινόχρηστα",
        ["13.4"] = "Συνδρομές",
        ["13.30"] = "Παραστατικά Οντότητας ως Αναγράφονται από την ίδια (Δυναμικό)",
        ["13.31"] = "Πιστωτικό Στοιχ. Λιανικής ημεδαπής / αλλοδαπής",
        ["14.1"] = "Τιμολόγιο / Ενδοκοινοτικές Αποκτήσεις",
        ["14.2"] = "Τιμολόγιο / Αποκτήσεις Τρίτων Χωρών",
        ["14.3"] = "Τιμολόγιο / Ενδοκοινοτική Λήψη Υπηρεσιών",
        ["14.4"] = "Τιμολόγιο / Λήψη Υπηρεσιών Τρίτων Χωρών",
        ["14.5"] = "ΕΦΚΑ και λοιποί Ασφαλιστικοί Οργανισμοί",
        ["14.30"] = "Παραστατικά Οντότητας ως Αναγράφονται από την ίδια (Δυναμικό)",
        ["14.31"] = "Πιστωτικό ημεδαπής / αλλοδαπής",
        ["15.1"] = "Συμβόλαιο - Έξοδο",
        ["16.1"] = "Ενοίκιο Έξοδο",
        ["17.1"] = "Μισθοδοσία",
        ["17.2"] = "Αποσβέσεις",
        ["17.3"] = "Λοιπές Εγγραφές Τακτοποίησης Εσόδων - Λογιστική Βάση",
        ["17.4"] = "Λοιπές Εγγραφές Τακτοποίησης Εσόδων - Φορολογική Βάση",
        ["17.5"] = "Λοιπές Εγγραφές Τακτοποίησης Εξόδων - Λογιστική Βάση",
        ["17.6"] = "Λοιπές Εγγραφές Τακτοποίησης Εξόδων - Φορολογική Βάση",
    };

    /// <summary>
    /// IsCredit needs an exact match after trimming. "13.31" and "14.31" are also expense-side by
    /// prefix, so a code can be both credit and expense-side.
    /// </summary>
    private static readonly HashSet<string> CreditTypes = new() { "5.1", "5.2", "11.4", "13.31", "14.31" };
}
