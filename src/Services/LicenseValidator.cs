using System.Security.Cryptography;

namespace MonoMate.Services;

/// <summary>
/// Offline licence check: a key is a Base64 text and its Base64 ECDSA P-256 / SHA-256 signature,
/// joined by a dot, verified against the public key below.
/// </summary>
public static class LicenseValidator
{
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEk/wR3KKk8WPc+tIweHPJr8ZZfLM6HBiF8SgCm1xmUBi+1I44U0VpgZh0VjJuO4PJaal1RGTqIj2tcU9rcrmt0g==";

    /// <summary>
    /// Anything malformed gives false; it never throws.
    /// </summary>
    public static bool Validate(string key)
    {
        var parts = key.Split('.');
        if (parts.Length != 2) return false;

        try
        {
            var payload = Convert.FromBase64String(parts[0]);
            var signature = Convert.FromBase64String(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
