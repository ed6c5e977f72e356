/*
 * Carries an optional error code with the message; IsFatal is true when the code contains any of
 * the listed words, ignoring case, and false when there is no code.
 */
using System;
namespace MyDataDocs.Core;

public class GsisException : Exception
{
    public string? Code { get; }
    public GsisException(string message, string? code = null, Exception? inner = null)
        : base(message, inner) => Code = code;
    public bool IsFatal => Code is not null && (
        Code.Contains("AUTHENTICATED", StringComparison.OrdinalIgnoreCase)
        || Code.Contains("BLOCKED", StringComparison.OrdinalIgnoreCase)
        || Code.Contains("EXCEEDED", StringComparison.OrdinalIgnoreCase)
        || Code.Contains("LIMIT", StringComparison.OrdinalIgnoreCase)
        || Code.Contains("CALLED_BY", StringComparison.OrdinalIgnoreCase)
        || Code.Contains("TOKEN", StringComparison.OrdinalIgnoreCase));
}
