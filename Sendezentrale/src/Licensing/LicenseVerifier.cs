using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Licensing;

/// <summary>
/// Checks a licence file offline against the publisher's public key (SubjectPublicKeyInfo, ECDSA P-256).
/// </summary>
public sealed class LicenseVerifier
{
    private readonly byte[] _publicKey;

    /// <param name="publicKeyBase64">The public key as Base64 of its SubjectPublicKeyInfo.</param>
    public LicenseVerifier(string publicKeyBase64)
    {
        _publicKey = Convert.FromBase64String(publicKeyBase64);
    }

    /// <summary>
    /// Reads and checks <paramref name="path"/>. The content comes back whenever the file could be
    /// read, also when it is rejected; the caller decides what to keep.
    /// </summary>
    public LicenseResult CheckFile(string path, string product, out LicenseFile? content)
    {
        content = null;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return LicenseResult.Missing;

        byte[] signature;
        try
        {
            content = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(path).TrimStart('\uFEFF'),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (content is null || string.IsNullOrEmpty(content.Product) || string.IsNullOrEmpty(content.IssuedTo)
                || content.Signature is null) return LicenseResult.Unreadable;
            signature = Convert.FromBase64String(content.Signature);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or FormatException or NotSupportedException)
        {
            return LicenseResult.Unreadable;
        }

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(_publicKey, out _);
        if (!key.VerifyData(content.SignedText, signature, HashAlgorithmName.SHA256)) return LicenseResult.Forged;
        return string.Equals(content.Product, product, StringComparison.Ordinal) ? LicenseResult.Valid : LicenseResult.WrongProduct;
    }

    /// <summary>One line (German, like the program around it) for a result.</summary>
    public static string Describe(LicenseResult result) => result switch
    {
        LicenseResult.Valid => "Die Lizenz ist gültig.",
        LicenseResult.Missing => "Keine Lizenz eingelesen.",
        LicenseResult.Unreadable => "Die Lizenzdatei lässt sich nicht lesen.",
        LicenseResult.WrongProduct => "Die Lizenzdatei gilt für ein anderes Produkt.",
        LicenseResult.Forged => "Die Lizenzdatei ist nicht echt — ihre Unterschrift passt nicht.",
        _ => result.ToString(),
    };
}
