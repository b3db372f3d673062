using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace Licensing;

/// <summary>
/// The content of a licence file: a small JSON object whose fields are signed together.
/// <code>
/// { "Product": "…", "IssuedTo": "…", "IssuedOn": "2025-03-01", "Order": "…", "Signature": "…" }
/// </code>
/// The signature is ECDSA P-256 with SHA-256 over <see cref="SignedText"/>, as the 64 bytes r|s in Base64.
/// </summary>
public sealed class LicenseFile
{
    public string Product { get; init; } = string.Empty;
    public string IssuedTo { get; init; } = string.Empty;

    /// <summary>The day of issue; only the date is signed.</summary>
    public DateTime IssuedOn { get; init; }

    /// <summary>The order number; may be empty.</summary>
    public string Order { get; init; } = string.Empty;

    public string Signature { get; init; } = string.Empty;

    /// <summary>
    /// The signed text: product, holder, day of issue (yyyy-MM-dd) and order, one per line, UTF-8.
    /// </summary>
    [JsonIgnore]
    public byte[] SignedText => Encoding.UTF8.GetBytes(string.Join("\n",
        Product, IssuedTo, IssuedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Order));
}
