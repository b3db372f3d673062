/*
 * Runs the built Regieknopf.exe under mono with the arguments "pause" and a port. It targets an
 * Overlayserver whose Befehl callback records every command it receives, and checks that exactly
 * "pause" arrived and that the process exited with code 0. The helper Regieknopf walks up from the
 * test output folder to the solution root and picks the newest of the Release and Debug builds.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using Sendezentrale.Overlay;

namespace Sendezentrale.Tests;

/// <summary>Der Regieknopf (003) gegen die Fernbedienung des Overlayservers.</summary>
public class RegieknopfTests
{
    /// <summary>Die gebaute Regieknopf.exe, vom Ort der Testassembly aus gesucht.</summary>
    private static string Regieknopf()
    {
        var ordner = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs parent folders until one holds Sendezentrale.sln; reaching null means the tests
        // run outside the solution tree.
        while (ordner is not null && !File.Exists(Path.Combine(ordner.FullName, "Sendezentrale.sln")))
            ordner = ordner.Parent;
        Assert.True(ordner is not null, "Der Ordner mit Sendezentrale.sln liegt nicht über " + AppContext.BaseDirectory);
        var kandidaten = new[] { "Release", "Debug" }
            .Select(k => Path.Combine(ordner!.FullName, "Regieknopf", "bin", k, "net48", "Regieknopf.exe"))
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToList();
        Assert.True(kandidaten.Count > 0,
            "Regieknopf.exe fehlt unter Regieknopf/bin/{Release,Debug}/net48 — erst `dotnet build Sendezentrale.sln` ausführen.");
        return kandidaten[0];
    }

    [Fact]
    public async Task Regieknopf_sendet_pause_an_die_Fernbedienung()
    {
        var exe = Regieknopf();
        var port = Testumgebung.FreierPort();
        var empfangen = new List<string>();
        // The page and data callbacks do nothing useful here; only Befehl matters, and it answers
        // "ok" to every command.
        await using var server = new Overlayserver(port, _ => null!,
            () => new Overlaydaten(string.Empty, string.Empty, null, string.Empty, string.Empty, DateTime.Now))
        {
            Befehl = b => { lock (empfangen) empfangen.Add(b); return Task.FromResult("ok"); },
        };
        server.Starten();

        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { exe, "pause", port.ToString() }) start.ArgumentList.Add(a);
        // Die Anfrage geht an 127.0.0.1 und an keinen Proxy.
        foreach (var v in new[] { "http_proxy", "HTTP_PROXY", "https_proxy", "HTTPS_PROXY", "all_proxy", "ALL_PROXY" })
            start.Environment.Remove(v);
        Process knopf;
        // A Win32Exception means mono itself could not be started, so the test fails with an
        // install hint instead of an unclear error.
        try { knopf = Process.Start(start)!; }
        catch (Win32Exception ex) { Assert.Fail("mono lässt sich nicht starten (Paket mono-runtime): " + ex.Message); return; }
        using (knopf)
        {
            // Both streams are drained before waiting, so a full pipe buffer cannot block the
            // child process.
            var ausgabe = knopf.StandardOutput.ReadToEndAsync();
            var fehler = knopf.StandardError.ReadToEndAsync();
            // After 60 seconds the whole process tree is killed and the test fails, showing the
            // error output.
            if (!knopf.WaitForExit(60_000))
            {
                knopf.Kill(true);
                Assert.Fail("Regieknopf endet nicht (wartet ein Meldungsfenster?) " + await fehler);
            }
            Assert.True(knopf.ExitCode == 0, $"Exitcode {knopf.ExitCode}: {await ausgabe}{await fehler}");
        }
        // The command is recorded before the process exits, so it is already in the list here.
        lock (empfangen) Assert.Equal(["pause"], empfangen);
    }
}
