using System.Runtime.CompilerServices;
using Sendezentrale.Storage;

// Die Tests teilen sich einen Datenordner; sie laufen darum nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sendezentrale.Tests;

/// <summary>Legt vor allen Tests einen frischen Datenordner im Temp-Verzeichnis an.</summary>
internal static class Testumgebung
{
    [ModuleInitializer]
    internal static void Einrichten()
    {
        var ordner = Path.Combine(Path.GetTempPath(), "sendezentrale-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        Environment.SetEnvironmentVariable(Ablage.Umgebungsvariable, ordner);
    }

    /// <summary>Ein freier Port auf 127.0.0.1.</summary>
    internal static int FreierPort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Ein frischer, leerer Ordner für einen Test.</summary>
    internal static string NeuerOrdner()
    {
        var ordner = Path.Combine(Ablage.Ordner, "t-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        return ordner;
    }
}
