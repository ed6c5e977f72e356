using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace MyDataDocs.Core;

/// <summary>Protects the secrets kept in the app's files (keys, passwords).</summary>
public interface ISecretProtector
{
    string Protect(string plain);
    string Unprotect(string protectedBase64);
}

/// <summary>
/// CurrentUser DPAPI. Only the same Windows user on the same machine can read the result.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiProtector : ISecretProtector
{
    /// <summary>
    /// Secrets protected with one entropy cannot be read with another, so this value must stay
    /// fixed.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MyDataDocs.v1");

    public string Protect(string plain) =>
        string.IsNullOrEmpty(plain)
            ? ""
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Empty maps to empty in both directions. Data from another user or machine, or with other
    /// entropy, makes Unprotect throw.
    /// </summary>
    public string Unprotect(string protectedBase64) =>
        string.IsNullOrEmpty(protectedBase64)
            ? ""
            : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.CurrentUser));
}
