/*
 * A base error with an optional HTTP status, plus two subtypes whose constructors take only the
 * status and supply a fixed Greek message; the auth message also names that status.
 */
using System;
namespace MyDataDocs.Core;

public class MyDataException : Exception
{
    public int? StatusCode { get; }
    public MyDataException(string message, Exception? inner = null, int? statusCode = null)
        : base(message, inner) => StatusCode = statusCode;
}

public sealed class MyDataAuthException : MyDataException
{
    public MyDataAuthException(int status) : base(
        $"Λάθος όνομα χρήστη (aade-user-id) ή κλειδί myDATA (HTTP {status}). " +
        "Έλεγξε τα στοιχεία του πελάτη.", statusCode: status) { }
}

public sealed class MyDataRateLimitException : MyDataException
{
    public MyDataRateLimitException(int status) : base(
        "Η ΑΑΔΕ δέχεται αυτή τη στιγμή πολλά αιτήματα. Περίμενε λίγα λεπτά και ξαναδοκίμασε.", statusCode: status) { }
}
