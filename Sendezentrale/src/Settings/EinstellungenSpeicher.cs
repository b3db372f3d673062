using System.IO;
using System.Security.Cryptography;
using System.Text;
using Sendezentrale.Storage;

namespace Sendezentrale.Settings;

/// <summary>
/// Die Einstellungen des Programms in <c>einstellungen.json</c> im Datenordner — und der Schutz der
/// Geheimnisse darin (Kennwörter, Schlüssel, Zugänge), die in den <c>*Geschuetzt</c>-Feldern stehen.
/// </summary>
public static class EinstellungenSpeicher
{
    /// <summary>Der Name der Datei im Datenordner.</summary>
    public const string Dateiname = "einstellungen.json";

    /// <summary>
    /// Der Schlüssel der Geheimnisse. Er bleibt im Datenordner dieses Kontos und kommt in keine
    /// Sicherung — so lassen sich die Geheimnisse einer Sicherung nur hier wieder lesen.
    /// </summary>
    public const string Schluesseldatei = "geheimnisse.schluessel";

    private static Einstellungsablage Standard => new(Ablage.Datei(Dateiname));

    /// <summary>Liest die Einstellungen und sagt, wie es ging.</summary>
    public static Ladeergebnis LadenAusfuehrlich() => Standard.LadenAusfuehrlich();

    /// <summary>Schreibt die Einstellungen; eine unlesbare Datei bleibt unangetastet.</summary>
    public static void Speichern(Einstellungen einstellungen) => Standard.Speichern(einstellungen);

    /// <summary>Schützt ein Geheimnis für die Ablage; leer bleibt leer.</summary>
    public static string Schuetzen(string klartext)
    {
        if (string.IsNullOrEmpty(klartext)) return string.Empty;
        return Verschluesseln(klartext, Schluessel(anlegen: true)!);
    }

    /// <summary>Verschlüsselt mit dem Schlüssel (AES-GCM), als Base64.</summary>
    internal static string Verschluesseln(string klartext, byte[] schluessel)
    {
        var klar = Encoding.UTF8.GetBytes(klartext);
        // nonce (12) | tag (16) | ciphertext
        var paket = new byte[12 + 16 + klar.Length];
        var nonce = paket.AsSpan(0, 12);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(schluessel, 16);
        aes.Encrypt(nonce, klar, paket.AsSpan(28), paket.AsSpan(12, 16));
        return Convert.ToBase64String(paket);
    }

    /// <summary>Entschlüsselt, was <see cref="Verschluesseln"/> mit demselben Schlüssel ergab; sonst wirft es.</summary>
    internal static string Entschluesseln(string geschuetzt, byte[] schluessel)
    {
        var paket = Convert.FromBase64String(geschuetzt);
        if (paket.Length < 28) throw new CryptographicException();
        var klar = new byte[paket.Length - 28];
        using var aes = new AesGcm(schluessel, 16);
        aes.Decrypt(paket.AsSpan(0, 12), paket.AsSpan(28), paket.AsSpan(12, 16), klar);
        return Encoding.UTF8.GetString(klar);
    }

    /// <summary>
    /// Liest ein geschütztes Geheimnis. Was sich hier nicht lesen lässt (fremdes Konto, anderer
    /// Rechner, kein Schlüssel), ergibt einen leeren Text.
    /// </summary>
    public static string Lesen(string geschuetzt)
    {
        if (string.IsNullOrEmpty(geschuetzt)) return string.Empty;
        try
        {
            var schluessel = Schluessel(anlegen: false);
            return schluessel is null ? string.Empty : Entschluesseln(geschuetzt, schluessel);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>Der Schlüssel aus dem Datenordner; fehlt er, wird er auf Wunsch angelegt.</summary>
    private static byte[]? Schluessel(bool anlegen)
    {
        var datei = Ablage.Datei(Schluesseldatei);
        if (File.Exists(datei) && File.ReadAllBytes(datei) is { Length: 32 } vorhanden) return vorhanden;
        // A missing or damaged key opens nothing; only Schuetzen lays a new one.
        if (!anlegen) return null;
        var neu = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(datei, neu);
        return neu;
    }
}
