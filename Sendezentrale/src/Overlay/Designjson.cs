using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Sendezentrale.Overlay;

/// <summary>Eine Eigenschaft, die es nur noch für alte Designdateien gibt.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AltfeldAttribute : Attribute
{
    public const string Grund = "Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien " +
                                "lesbar — Szenen und Elemente sind die Wahrheit.";
}

/// <summary>
/// Ein Designmodell als JSON auf die Platte bringen — mit einheitlichen Optionen.
/// </summary>
public static class Designjson
{
    /// <summary>
    /// Ein Designmodell auf die Platte bringen. Altfelder werden dabei nicht
    /// mitgeschrieben.
    /// </summary>
    public static string Schreiben(Overlaydesign d)
    {
        return System.Text.Json.JsonSerializer.Serialize(d, Optionen);
    }

    /// <summary>
    /// Jede Eigenschaft, die als Altfeld markiert ist, wird nicht mehr geschrieben
    /// — egal in welcher Schicht sie im Modell steckt.
    /// </summary>
    private static void AltfelderNichtSchreiben(JsonTypeInfo info)
    {
        // Only object contracts have properties; collections and values are left as they are.
        if (info.Kind != JsonTypeInfoKind.Object)
        {
            return;
        }

        foreach (var prop in info.Properties)
        {
            if (prop.AttributeProvider?.IsDefined(typeof(AltfeldAttribute), inherit: true) ?? false)
            {
                // This is applied per type info, so the rule reaches nested models as well as the
                // top level. The properties stay readable when loading; only writing skips them.
                prop.ShouldSerialize = static (_, _) => false;
            }
        }
    }

    /// <summary>
    /// The designs must be written with these shared options, because another options instance
    /// would write the old fields again.
    /// </summary>
    public static readonly JsonSerializerOptions Optionen = new()
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { AltfelderNichtSchreiben },
        },
    };
}
