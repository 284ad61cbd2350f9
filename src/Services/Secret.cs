/*
 * Encrypts and decrypts strings with DPAPI for the current Windows user and stores the ciphertext
 * as Base64 text. Both directions turn empty input and any failure into "", so a failed decrypt
 * looks like an empty secret.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace AppDashboard.Services;

/// <summary>Encryption of secrets for service config via Windows DPAPI (current user).</summary>
public static class Secret
{
    public static string Protect(string? plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        try
        {
            var bytes = Encoding.UTF8.GetBytes(plain);
            var enc = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(enc);
        }
        catch { return ""; }
    }

    public static string Unprotect(string? enc)
    {
        if (string.IsNullOrEmpty(enc)) return "";
        try
        {
            var bytes = Convert.FromBase64String(enc);
            // Only the same user profile can decrypt; for any other profile this throws, and the
            // catch returns "".
            var dec = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(dec);
        }
        catch { return ""; }
    }
}
