/*
 * Checks the German diagnosis report for the local Ollama setup. The report covers the API probes,
 * installed and missing models, the Ollama log, the search log excerpt and the OCR trace with its
 * overlay status. Each test gets a fresh temporary folder that replaces XDG_CONFIG_HOME in the
 * constructor. Dispose restores the old value and deletes the folder, so tests never see each
 * other's files.
 */
using LokalKiOllamaDiagnoseLib;

namespace LokalKIExplorer.Tests;

/// <summary>
/// The report reads the OCR trace from the application data folder, which XDG_CONFIG_HOME points at
/// a folder of this class; its tests run one after another.
/// </summary>
public sealed class DiagnoseTests : IDisposable
{
    /// <summary>
    /// A new folder per test, since xUnit builds one instance for each test.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("diagnose-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the value from before the
    /// override; null clears the variable again in Dispose.
    /// </summary>
    private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public DiagnoseTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        Directory.Delete(_folder, true);
    }

    private string LogPath => Path.Combine(_folder, "ollama.log");

    [Fact]
    public async Task Report_ShowsTheApiItsModelsAndTheLog()
    {
        File.WriteAllLines(LogPath, ["Installer gestartet", "Ollama bereit"]);
        // Port 11434 is fixed because the report probes that port. Only one model is served, so
        // the other expected model shows as missing.
        using var ollama = new OllamaStandIn(11434, "llama3.2:3b");

        var report = await OllamaKiDiagnoseCore.ErzeugeBerichtAsync(LogPath);

        Assert.Contains("GET /  → HTTP 200", report);
        Assert.Contains("Installierte Modelle (1): llama3.2:3b", report);
        Assert.Contains("[OK] llama3.2:3b", report);
        Assert.Contains("[FEHLT] nomic-embed-text", report);
        Assert.Contains("  ollama PID ", report);
        // A two-line log is shown whole under its path.
        Assert.Contains($"  Datei: {LogPath}\n  (letzte 2 Zeilen)\n  | Installer gestartet\n  | Ollama bereit\n", report);
    }

    [Fact]
    public async Task Report_TellsOfMissingFilesAndAnUnreachableApi()
    {
        // Nothing is started and no files are written, so this test relies on nothing else
        // listening on that port.
        var report = await OllamaKiDiagnoseCore.ErzeugeBerichtAsync(LogPath);

        Assert.Contains("GET /api/tags → FEHLER:", report);
        Assert.Contains("(noch keine Datei", report);
        Assert.Contains($"  Datei: {Path.Combine(_folder, "LokalKIExplorer_SucheDiag.txt")}\n  (noch kein Protokoll", report);
        Assert.Contains("(kein PdfOcrTrace.log gefunden)", report);
    }

    [Fact]
    public async Task Report_CutsTheSearchLogToItsLast180Lines()
    {
        var searchLog = Path.Combine(_folder, "suche.txt");
        File.WriteAllLines(searchLog, Enumerable.Range(1, 200).Select(i => $"[Suche] Schritt {i}"));

        var report = await OllamaKiDiagnoseCore.ErzeugeBerichtAsync(LogPath, default, searchLog);

        Assert.Contains("(Auszug: letzte 180 von 200 Zeilen)\n  | [Suche] Schritt 21\n", report);
        // The space before the number keeps lines such as 120 from matching.
        Assert.DoesNotContain("Schritt 20\n", report);
    }

    [Fact]
    public async Task Report_ShowsTheOcrTraceWithItsOverlayStatus()
    {
        // The trace is looked up in a subfolder of the application data folder.
        var trace = Path.Combine(_folder, "LocalGantry", "PdfOcrTrace.log");
        Directory.CreateDirectory(Path.GetDirectoryName(trace)!);
        File.WriteAllLines(trace, ["[Vorschau] PDF geladen", "overlay parseError", "overlay reason=ok"]);

        var report = await OllamaKiDiagnoseCore.ErzeugeBerichtAsync(LogPath);

        Assert.Contains($"  Datei: {trace}\n  (Auszug: letzte 3 Zeilen)", report);
        // With both overlay markers present, the report is expected to show OK.
        Assert.Contains("Overlay-Status (heuristisch): OK (Overlay im Viewer gemeldet)", report);
        Assert.Contains("    | [Vorschau] PDF geladen\n", report);

        File.WriteAllLines(trace, ["overlay parseError"]);
        report = await OllamaKiDiagnoseCore.ErzeugeBerichtAsync(LogPath);
        Assert.Contains("Overlay-Status (heuristisch): Fehler (Overlay-JSON parseError)", report);
    }
}
