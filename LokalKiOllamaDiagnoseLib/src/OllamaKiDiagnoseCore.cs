/*
 * Builds one plain-text diagnostic report, with German labels, about the local AI setup. It covers
 * the host executable and its versions, the environment, candidate Ollama executable paths, the
 * model cache size, running Ollama processes, the local HTTP API and its installed models, the
 * tails of several app log files, and the sizes of the SQLite files. ErzeugeBerichtAsync appends
 * each section to a single StringBuilder in a fixed order. Most sections catch their own
 * exceptions and write the message into the report, so one failing probe does not stop the later
 * sections. Private helpers resolve log paths through a fallback chain (roaming AppData, then the
 * folder of the Ollama log, then the temp folder), read files that the app may still be writing,
 * parse the model list and classify or filter trace lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace LokalKiOllamaDiagnoseLib
{
    /// <summary>
    /// Gemeinsame Diagnose-Logik (Ollama, Suche, Vorschau/OCR).
    /// Standard-Protokoll: <c>%TEMP%\LokalKIExplorer_OllamaDiagnose.txt</c>.
    /// </summary>
    public static class OllamaKiDiagnoseCore
    {
        /// <summary>
        /// Default location of the Ollama window log. It is used when the caller passes null, and
        /// it is the base folder for the search-log fallback. Path.GetTempPath resolves from the
        /// TMP/TEMP environment variables, so the path differs per user.
        /// </summary>
        public static string StandardTempDiagnoseLogPath =>
            Path.Combine(Path.GetTempPath(), "LokalKIExplorer_OllamaDiagnose.txt");

        /// <summary>
        /// Returns the complete report as one string. The cancellation token is passed only to the
        /// two HTTP requests. A cancellation there is caught by the section's catch (Exception),
        /// written as "FEHLER" and does not abort the report. File reads and process queries do not
        /// observe the token.
        /// </summary>
        public static async Task<string> ErzeugeBerichtAsync(
            string? ollamaAppDiagnoseLogPath = null,
            System.Threading.CancellationToken cancellationToken = default,
            string? searchDiagLogPath = null)
        {
            // ??= replaces only null. An empty string stays empty: the search log then falls back
            // to the temp folder, and File.Exists("") is false, so the section reports "noch keine
            // Datei".
            ollamaAppDiagnoseLogPath ??= StandardTempDiagnoseLogPath;
            // Must run after the default is applied so that the sibling lookup for the search log
            // uses a real folder.
            searchDiagLogPath = AufloesenSearchDiagPfad(ollamaAppDiagnoseLogPath, searchDiagLogPath);
            var sb = new StringBuilder();
            sb.AppendLine("=== LocalGantry – Ollama / KI Umgebungsdiagnose ===");
            // Local time, not UTC, so reports from different time zones are not directly
            // comparable.
            sb.AppendLine($"Zeit (lokal): {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            try
            {
                // Reading MainModule can throw, for example when access is denied. That lands in
                // the outer catch, which prints an error line and skips the version and DLL checks
                // below.
                string? mainExe = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(mainExe))
                {
                    sb.AppendLine($"App-EXE: {mainExe}");
                    // Reads the Win32 version resource of the executable. Empty FileVersion or
                    // ProductVersion values are left out of the report instead of printed blank.
                    var vi = FileVersionInfo.GetVersionInfo(mainExe);
                    if (!string.IsNullOrEmpty(vi.FileVersion))
                        sb.AppendLine($"Dateiversion (Win32): {vi.FileVersion}");
                    if (!string.IsNullOrEmpty(vi.ProductVersion))
                        sb.AppendLine($"ProductVersion: {vi.ProductVersion}");
                }

                // Nested try so that a reflection failure drops only the assembly lines and does
                // not turn the whole executable block into an error line.
                try
                {
                    var ass = Assembly.GetEntryAssembly();
                    if (ass != null)
                    {
                        var version = ass.GetName().Version;
                        if (version != null)
                            sb.AppendLine($"AssemblyVersion: {version}");
                        // The informational version can carry suffixes beyond the numeric
                        // AssemblyVersion, which is why both are printed when present.
                        var info = ass.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                        if (!string.IsNullOrWhiteSpace(info))
                            sb.AppendLine($"InformationalVersion: {info}");
                    }
                }
                catch
                {
                    // ignore
                }

                {
                    // The DLL version is checked only when the executable path contains the fixed
                    // product name and ends in .exe. Under a generic host such as dotnet.exe the
                    // check is skipped.
                    if (!string.IsNullOrEmpty(mainExe)
                        && mainExe.IndexOf("LocalGantry", StringComparison.OrdinalIgnoreCase) >= 0
                        && mainExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            string? exDir = Path.GetDirectoryName(mainExe);
                            // If GetDirectoryName returns null, Path.Combine("", name) yields a
                            // bare file name, which File.Exists resolves against the current
                            // working directory.
                            string dllPath = Path.Combine(exDir ?? "", "LokalKIExplorer.dll");
                            if (File.Exists(dllPath))
                            {
                                var viDll = FileVersionInfo.GetVersionInfo(dllPath);
                                if (!string.IsNullOrEmpty(viDll.FileVersion))
                                    sb.AppendLine($"Dateiversion (LokalKIExplorer.dll): {viDll.FileVersion}");
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"App-EXE: (Fehler: {ex.Message})");
            }

            sb.AppendLine();
            sb.AppendLine("--- Umgebung ---");
            sb.AppendLine($"Benutzer: {Environment.UserName}");
            sb.AppendLine($"Computer: {Environment.MachineName}");
            string? ohost = Environment.GetEnvironmentVariable("OLLAMA_HOST");
            sb.AppendLine($"OLLAMA_HOST: {(string.IsNullOrWhiteSpace(ohost) ? "(nicht gesetzt → üblicherweise 127.0.0.1:11434)" : ohost)}");

            sb.AppendLine();
            sb.AppendLine("--- Pfade (Ollama) ---");
            sb.AppendLine("  Hinweis: Zeilen „fehlt“ bei PATH-Kandidaten sind normal (nicht jeder PATH-Eintrag enthält ollama.exe).");
            // The candidates are two fixed per-user install locations followed by one ollama.exe
            // per PATH entry. Each is reported as OK or missing, so many "fehlt" lines are
            // expected.
            foreach (string candidate in HoleOllamaKandidatenPfade())
            {
                if (File.Exists(candidate))
                    sb.AppendLine($"  OK  {candidate}");
                else
                    sb.AppendLine($"  —   {candidate} (fehlt)");
            }

            // The model cache is expected in .ollama directly under the user profile.
            string ollamaModels = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ollama");
            sb.AppendLine();
            sb.AppendLine("--- Modell-Cache (.ollama) ---");
            if (Directory.Exists(ollamaModels))
            {
                try
                {
                    // Recursively sums every file, which can take a while for multi-gigabyte
                    // caches. An enumeration failure, such as a denied subfolder, ends the size
                    // calculation and prints the exception message instead.
                    long size = DirSize(ollamaModels);
                    sb.AppendLine($"  Ordner: {ollamaModels}");
                    sb.AppendLine($"  Größe (ca.): {FormatBytes(size)}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"  {ollamaModels}: {ex.Message}");
                }
            }
            else
                sb.AppendLine($"  Ordner fehlt: {ollamaModels} (nach Erst-Pull von Ollama normalerweise vorhanden)");

            sb.AppendLine();
            sb.AppendLine("--- Prozesse (Ollama) ---");
            try
            {
                // Process IDs already printed. If the three name lookups return overlapping
                // processes, each PID still appears only once.
                var seenPids = new HashSet<int>();
                // Counts distinct processes only, so the "kein … Prozess" line appears only when
                // all three lookups found nothing.
                int any = 0;
                // „ollama app“ = Ollama Desktop. Eindeutige PID, sonst doppelte Zeilen.
                foreach (string pname in new[] { "ollama", "Ollama", "ollama app" })
                {
                    Process[]? list = null;
                    try
                    {
                        // A failing lookup for one name skips that name; the other names are still
                        // queried.
                        list = Process.GetProcessesByName(pname);
                    }
                    catch
                    {
                        continue;
                    }

                    if (list == null)
                        continue;
                    foreach (Process p in list)
                    {
                        try
                        {
                            // HashSet.Add returns false for a PID that is already listed, so that
                            // process is neither printed nor counted again.
                            if (seenPids.Add(p.Id))
                            {
                                sb.AppendLine($"  {p.ProcessName} PID {p.Id}");
                                any++;
                            }
                        }
                        finally
                        {
                            // Every Process object returned is disposed, including duplicates that
                            // were not printed.
                            try { p.Dispose(); } catch { /* ignore */ }
                        }
                    }
                }

                if (any == 0)
                    sb.AppendLine("  (kein ollama / ollama app Prozess gefunden)");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Fehler: {ex.Message}");
            }

            sb.AppendLine();
            sb.AppendLine("--- HTTP API (http://127.0.0.1:11434) ---");

            // One client serves both requests, and each request may wait up to 8 seconds. A
            // stopped server usually fails fast with a connection error, while a blocked
            // connection can take the full timeout twice.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            try
            {
                // Only the status code and reason phrase of the root endpoint are reported; the
                // body is ignored.
                var h = await http.GetAsync("http://127.0.0.1:11434/", cancellationToken).ConfigureAwait(false);
                sb.AppendLine($"  GET /  → HTTP {(int)h.StatusCode} {h.ReasonPhrase}");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  GET /  → FEHLER: {ex.Message}");
            }

            try
            {
                var r = await http.GetAsync("http://127.0.0.1:11434/api/tags", cancellationToken).ConfigureAwait(false);
                // The body is read whatever the status, so that non-success responses can still be
                // shown as an excerpt below.
                var body = await r.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                sb.AppendLine($"  GET /api/tags → HTTP {(int)r.StatusCode}");
                if (r.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(body))
                {
                    // Returns an empty list for malformed JSON or a missing "models" array. The
                    // report then shows "(0)", and every recommended model is marked FEHLT.
                    var names = ParseModelNames(body);
                    // Lists at most the first 30 names and adds " …" when there are more. The
                    // count in parentheses is always the full number.
                    sb.AppendLine($"  Installierte Modelle ({names.Count}): {string.Join(", ", names.Take(30))}{(names.Count > 30 ? " …" : "")}");
                    foreach (string pref in EmpfohleneModelle)
                    {
                        // A model counts as present on an exact match or with an added tag after a
                        // colon. "nomic-embed-text:latest" satisfies "nomic-embed-text", but
                        // "llama3.2:latest" does not satisfy "llama3.2:3b".
                        bool has = names.Any(n =>
                            n.Equals(pref, StringComparison.OrdinalIgnoreCase)
                            || n.StartsWith(pref + ":", StringComparison.OrdinalIgnoreCase));
                        sb.AppendLine(has
                            ? $"    [OK] {pref}"
                            : $"    [FEHLT] {pref}  → z. B. „ollama pull {pref}“ oder App mit --manage-models");
                    }
                }
                else if (!string.IsNullOrWhiteSpace(body))
                    sb.AppendLine($"  Antwort (Auszug): {Truncate(body, 400)}");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  GET /api/tags → FEHLER: {ex.Message}");
            }

            sb.AppendLine();
            sb.AppendLine("--- Ollama-Fensterprotokoll (LokalKIExplorer) ---");
            try
            {
                sb.AppendLine($"  Datei: {ollamaAppDiagnoseLogPath}");
                if (File.Exists(ollamaAppDiagnoseLogPath))
                {
                    string[] lines = ReadAllLinesShared(ollamaAppDiagnoseLogPath);
                    // Tail of 60 lines. With 200 lines, start is 140 and 60 lines print; with 10
                    // lines, start is 0 and all 10 print. The header reports the real count.
                    int start = Math.Max(0, lines.Length - 60);
                    sb.AppendLine($"  (letzte {lines.Length - start} Zeilen)");
                    for (int i = start; i < lines.Length; i++)
                        sb.AppendLine($"  | {lines[i]}");
                }
                else
                    sb.AppendLine("  (noch keine Datei – erscheint u. a. bei Ollama-Installer-Ablauf in der App)");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Fehler: {ex.Message}");
            }

            sb.AppendLine();
            sb.AppendLine("--- Letzte Suche (Ablauf / 0 Treffer nachvollziehen) ---");
            try
            {
                sb.AppendLine($"  Datei: {searchDiagLogPath}");
                if (File.Exists(searchDiagLogPath))
                {
                    string[] sdl = ReadAllLinesShared(searchDiagLogPath);
                    // The header appears only when the log is longer than the limit. With 500
                    // lines, startS is 320 and the header says "letzte 180 von 500".
                    const int maxSearchDiag = 180; // verhindert riesige Reports
                    int startS = Math.Max(0, sdl.Length - maxSearchDiag);
                    if (sdl.Length > maxSearchDiag)
                        sb.AppendLine($"  (Auszug: letzte {sdl.Length - startS} von {sdl.Length} Zeilen)");
                    for (int i = startS; i < sdl.Length; i++)
                        sb.AppendLine($"  | {sdl[i]}");
                }
                else
                    sb.AppendLine("  (noch kein Protokoll – in LocalGantry einmal „Suche“ ausführen, danach Diagnose erneut aktualisieren.)");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Fehler: {ex.Message}");
            }

            sb.AppendLine();
            sb.AppendLine("--- Vorschau / OCR-Overlay Diagnose ---");
            try
            {
                string pdfTracePath = HolePdfOcrTracePfad(ollamaAppDiagnoseLogPath);
                sb.AppendLine($"  Datei: {pdfTracePath}");
                if (File.Exists(pdfTracePath))
                {
                    string[] pdfLines = ReadAllLinesShared(pdfTracePath);
                    // Tail of 120 lines. Unlike the search log, the header is printed even when
                    // the file is shorter and nothing was cut.
                    int tail = Math.Min(120, pdfLines.Length);
                    int startPdf = Math.Max(0, pdfLines.Length - tail);
                    sb.AppendLine($"  (Auszug: letzte {tail} Zeilen)");
                    for (int i = startPdf; i < pdfLines.Length; i++)
                        sb.AppendLine($"  | {pdfLines[i]}");

                    // The heuristic scans the last 160 lines of the file, so it may be based on
                    // entries older than the 120 lines printed above.
                    string? overlayStatus = ErmittleOverlayStatus(pdfLines);
                    if (!string.IsNullOrEmpty(overlayStatus))
                        sb.AppendLine($"  Overlay-Status (heuristisch): {overlayStatus}");
                }
                else
                {
                    sb.AppendLine("  (kein PdfOcrTrace.log gefunden)");
                    sb.AppendLine("  Tipp: In der App ein PDF öffnen, OCR/Analyse starten und Diagnose erneut ausführen.");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Fehler: {ex.Message}");
            }

            sb.AppendLine();
            sb.AppendLine("--- Vorschau-OCR-Diagnose (UI-Status, ehemals nur in App sichtbar) ---");
            try
            {
                string previewDiagPath = HolePreviewOcrDiagnosePfad(ollamaAppDiagnoseLogPath);
                sb.AppendLine($"  Datei: {previewDiagPath}");
                if (File.Exists(previewDiagPath))
                {
                    // Read with File.ReadAllText rather than ReadAllLinesShared, so the whole file
                    // goes into the report without a length limit.
                    string text = File.ReadAllText(previewDiagPath);
                    if (string.IsNullOrWhiteSpace(text))
                        sb.AppendLine("  (leer)");
                    else
                        sb.AppendLine("  " + text.Replace("\r\n", "\n").Replace("\n", "\n  "));
                }
                else
                {
                    sb.AppendLine("  (nicht vorhanden)");
                    sb.AppendLine("  Tipp: In der App ein Dokument öffnen, dann wird die Vorschau-OCR-Diagnose geschrieben.");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Fehler: {ex.Message}");
            }

            // Resolves the same trace path as the OCR section above and hands it to the
            // preview-technique section, which filters it differently.
            string? tracePathVorschau = HolePdfOcrTracePfad(ollamaAppDiagnoseLogPath);
            AnhaengenVorschauTechnikAbschnitt(sb, tracePathVorschau);

            sb.AppendLine();
            sb.AppendLine("--- Gedächtnis (SQLite, Standardpfade) ---");
            try
            {
                // The databases are looked up under LocalApplicationData, while the log files are
                // read from the roaming ApplicationData folder.
                string memDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LocalGantry");
                sb.AppendLine($"  Ordner: {memDir}");
                foreach (string dbName in new[] { "privat.db", "team.db", "meta.db" })
                {
                    string p = Path.Combine(memDir, dbName);
                    if (!File.Exists(p))
                    {
                        sb.AppendLine($"  —   {dbName}: (nicht vorhanden)");
                        continue;
                    }

                    try
                    {
                        var fi = new FileInfo(p);
                        long sz = fi.Length;
                        // The size is in KB with no decimals. For example, 3,000,000 bytes / 1024
                        // = 2929.69, printed as "2930 KB".
                        sb.AppendLine($"  OK  {dbName}: {(sz / 1024.0):F0} KB");
                    }
                    catch
                    {
                        sb.AppendLine($"  OK  {dbName}: (Größe unlesbar)");
                    }
                }
                // The recovery hint for a corrupted SQLite file is printed whether or not any
                // database exists.
                sb.AppendLine(
                    "  SQLite „database disk image is malformed“ / Error 11: App beenden, betroffene .db sowie .db-wal und .db-shm sichern oder löschen, dann Datenbasis/Scan erneut einlesen.");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  (Fehler: {ex.Message})");
            }

            sb.AppendLine();
            sb.AppendLine("--- Hinweis ---");
            sb.AppendLine("Bei Firmen-PCs scheitert die API oft an EDR/Antivirus oder Richtlinien, nicht an der Windows-Firewall für localhost.");
            sb.AppendLine("Diese EXE ist jetzt als App-Allround-Diagnose nutzbar: Ollama + Suche + Vorschau/OCR-Overlay.");
            sb.AppendLine("Vorschau-Technik: %APPDATA%\\LocalGantry\\PreviewSupportDiag.txt (wird von der App beim Öffnen einer Dateivorschau ergänzt).");
            sb.AppendLine("Sitzungsprotokoll (durchgängig): %APPDATA%\\LocalGantry\\SupportSession.log — vollständige Auszüge im Bugreport-Anhang der Haupt-App unter „SUPPORT-PAKET“.");
            sb.AppendLine("Datei: Tools\\OllamaKiDiagnose.exe im Projektordner (mit LokalKiOllamaDiagnoseLib.dll) sowie neben LokalKIExplorer.exe im bin\\Release\\… Ordner.");
            return sb.ToString();
        }

        /// <summary>
        /// Suchdiagnose-Pfad: explizit angegeben, sonst <c>LokalKIExplorer_SucheDiag.txt</c> neben dem Ollama-Protokoll bzw. im Temp-Ordner.
        /// </summary>
        private static string AufloesenSearchDiagPfad(string ollamaAppDiagnoseLogPath, string? searchDiagLogPath)
        {
            // An explicit path wins even if the file does not exist; the section then reports it
            // as missing.
            if (!string.IsNullOrWhiteSpace(searchDiagLogPath))
                return searchDiagLogPath;
            if (!string.IsNullOrWhiteSpace(ollamaAppDiagnoseLogPath))
            {
                // For a bare file name, GetDirectoryName returns an empty string, which falls
                // through to the temp folder.
                string? dir = Path.GetDirectoryName(ollamaAppDiagnoseLogPath);
                if (!string.IsNullOrEmpty(dir))
                    return Path.Combine(dir, "LokalKIExplorer_SucheDiag.txt");
            }
            return Path.Combine(Path.GetTempPath(), "LokalKIExplorer_SucheDiag.txt");
        }

        private static List<string> HoleOllamaKandidatenPfade()
        {
            // The two fixed install locations come first, so they are always the first candidates
            // printed.
            var list = new List<string>
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama", "ollama.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ollama", "ollama app.exe")
            };
            try
            {
                string? path = Environment.GetEnvironmentVariable("PATH");
                if (!string.IsNullOrEmpty(path))
                {
                    // Splits PATH on the platform separator (';' on Windows), and empty segments
                    // are dropped by RemoveEmptyEntries.
                    foreach (string dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (string.IsNullOrWhiteSpace(dir))
                            continue;
                        // Trim removes the spaces that PATH entries sometimes carry. Any exception
                        // in this loop ends the PATH scan but keeps the candidates already added.
                        string p = Path.Combine(dir.Trim(), "ollama.exe");
                        // Case-insensitive duplicate check, because Windows paths differ only by
                        // case when the same folder appears twice in PATH.
                        if (!list.Contains(p, StringComparer.OrdinalIgnoreCase))
                            list.Add(p);
                    }
                }
            }
            catch { /* ignore */ }

            return list;
        }

        /// <summary>
        /// Expects a JSON object with a "models" array whose items have a string "name". Items
        /// without a name are skipped, and any parse error yields an empty list instead of
        /// throwing.
        /// </summary>
        private static List<string> ParseModelNames(string json)
        {
            var names = new List<string>();
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                if (!root.TryGetProperty("models", out JsonElement m) || m.ValueKind != JsonValueKind.Array)
                    return names;

                foreach (JsonElement el in m.EnumerateArray())
                {
                    if (el.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String)
                    {
                        string? s = n.GetString();
                        if (!string.IsNullOrEmpty(s))
                            names.Add(s);
                    }
                }
            }
            catch { /* ignore */ }

            return names;
        }

        private static long DirSize(string root)
        {
            long sum = 0;
            // Unreadable single files are skipped, so the total can be too low. An exception from
            // the enumeration itself propagates to the caller, which prints it.
            foreach (string f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                try
                {
                    sum += new FileInfo(f).Length;
                }
                catch { /* ignore */ }
            }

            return sum;
        }

        /// <summary>
        /// Uses binary units. A value of 1 GiB or more prints with one decimal, so 5,368,709,120
        /// gives "5.0 GB". Values from 1 MiB up print whole MB, and anything smaller prints in KB,
        /// so 0 bytes gives "0 KB". The decimal separator follows the current culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024)
                return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
            if (bytes >= 1024L * 1024)
                return $"{bytes / (1024.0 * 1024):F0} MB";
            return $"{bytes / 1024.0:F0} KB";
        }

        private static string Truncate(string s, int max)
        {
            // A null, empty or short string is returned unchanged. Otherwise the result is max
            // characters plus "…", one character longer than max.
            if (string.IsNullOrEmpty(s) || s.Length <= max)
                return s;
            return s.Substring(0, max) + "…";
        }

        /// <summary>
        /// Opens the file with ReadWrite and Delete sharing, so logs that the app still holds open
        /// for writing or rotation can be read. The whole file is loaded before the callers pick
        /// their tails.
        /// </summary>
        private static string[] ReadAllLinesShared(string path)
        {
            using var fs = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Decodes as UTF-8 unless a byte order mark names another encoding.
            using var sr = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var lines = new List<string>(256);
            while (!sr.EndOfStream)
            {
                // ReadLine returns null only at end of stream; the ?? keeps the array free of
                // nulls.
                lines.Add(sr.ReadLine() ?? "");
            }
            return lines.ToArray();
        }

        private static string HolePdfOcrTracePfad(string ollamaAppDiagnoseLogPath)
        {
            // The path is taken from the roaming AppData folder first. Path.Combine on a non-blank
            // root never gives a blank result, so the log-folder and temp fallbacks apply only
            // when that folder cannot be resolved.
            string? appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrWhiteSpace(appDataRoot))
            {
                string appPath = Path.Combine(appDataRoot, "LocalGantry", "PdfOcrTrace.log");
                if (!string.IsNullOrWhiteSpace(appPath))
                    return appPath;
            }

            if (!string.IsNullOrWhiteSpace(ollamaAppDiagnoseLogPath))
            {
                string? dir = Path.GetDirectoryName(ollamaAppDiagnoseLogPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    return Path.Combine(dir, "PdfOcrTrace.log");
            }

            return Path.Combine(Path.GetTempPath(), "PdfOcrTrace.log");
        }

        /// <summary>
        /// Checks the markers in a fixed priority order and returns the first one found. A window
        /// with "reason=ok" reports OK even if it also holds "parseError" lines, and one with both
        /// "parseError" and "noWrapper" reports parseError. The method never returns null despite
        /// its nullable return type.
        /// </summary>
        private static string? ErmittleOverlayStatus(string[] lines)
        {
            if (lines == null || lines.Length == 0)
                return "unbekannt";

            // Fokus auf die letzten Einträge (aktuell laufende Vorschau)
            string window = string.Join('\n', lines.Skip(Math.Max(0, lines.Length - 160)));

            if (window.Contains("reason=ok", StringComparison.OrdinalIgnoreCase))
                return "OK (Overlay im Viewer gemeldet)";

            if (window.Contains("noDataOrEmpty", StringComparison.OrdinalIgnoreCase))
                return "kein Overlay (OCR-Daten leer)";

            if (window.Contains("parseError", StringComparison.OrdinalIgnoreCase))
                return "Fehler (Overlay-JSON parseError)";

            if (window.Contains("noWrapper", StringComparison.OrdinalIgnoreCase))
                return "Fehler (Viewer-Seite nicht bereit / noWrapper)";

            if (window.Contains("false:noOcrSpans", StringComparison.OrdinalIgnoreCase))
                return "kein Overlay (keine OCR-Spans im DOM)";

            return "nicht eindeutig";
        }

        /// <summary>
        /// Uses the same resolution order as the PDF trace path: roaming AppData, then the Ollama
        /// log folder, then temp.
        /// </summary>
        private static string HolePreviewOcrDiagnosePfad(string ollamaAppDiagnoseLogPath)
        {
            string? appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrWhiteSpace(appDataRoot))
            {
                string appPath = Path.Combine(appDataRoot, "LocalGantry", "PreviewOcrDiagnose.txt");
                if (!string.IsNullOrWhiteSpace(appPath))
                    return appPath;
            }

            if (!string.IsNullOrWhiteSpace(ollamaAppDiagnoseLogPath))
            {
                string? dir = Path.GetDirectoryName(ollamaAppDiagnoseLogPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    return Path.Combine(dir, "PreviewOcrDiagnose.txt");
            }

            return Path.Combine(Path.GetTempPath(), "PreviewOcrDiagnose.txt");
        }

        /// <summary>
        /// Unlike the other resolvers, this one does not fall back to the folder of the Ollama log;
        /// without AppData it uses temp directly.
        /// </summary>
        private static string HolePreviewSupportDiagPfad()
        {
            string? appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrWhiteSpace(appDataRoot))
                return Path.Combine(appDataRoot, "LocalGantry", "PreviewSupportDiag.txt");

            return Path.Combine(Path.GetTempPath(), "PreviewSupportDiag.txt");
        }

        /// <summary>
        /// In den Ollama-Diagnose-Bericht: konkrete Hinweise zu Shell-Miniaturen, WebView, App-Fehlern und PdfOcrTrace.
        /// </summary>
        private static void AnhaengenVorschauTechnikAbschnitt(StringBuilder sb, string? pdfOcrTracePath)
        {
            sb.AppendLine();
            sb.AppendLine("--- Vorschau-Technik (Support: Shell-Thumbnails, WebView, Auflösung) ---");
            // The technical preview log is always looked up independently of the Ollama log path
            // passed to the report.
            string supportPath = HolePreviewSupportDiagPfad();

            try
            {
                sb.AppendLine($"  App-Protokoll (technisch): {supportPath}");
                if (File.Exists(supportPath))
                {
                    string raw;
                    try
                    {
                        raw = File.ReadAllText(supportPath);
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"  Lesen fehlgeschlagen: {ex.Message}");
                        // null! marks the failed read, so the IsNullOrEmpty check below skips
                        // output after the error line has been written.
                        raw = null!;
                    }

                    if (!string.IsNullOrEmpty(raw))
                    {
                        // Keeps only the last 14,000 characters, so the excerpt can begin in the
                        // middle of a line.
                        const int maxChars = 14000;
                        if (raw.Length > maxChars)
                        {
                            raw = raw.Substring(raw.Length - maxChars);
                            sb.AppendLine($"  (Auszug: letzte {maxChars} Zeichen der Datei)");
                        }

                        sb.AppendLine("  ----");
                        // Normalises CRLF and prefixes every line. A trailing newline in the file
                        // produces one final empty "  | " line.
                        foreach (string line in raw.Replace("\r\n", "\n").Split('\n'))
                            sb.AppendLine("  | " + line);
                        sb.AppendLine("  ----");
                    }
                }
                else
                {
                    sb.AppendLine("  (noch nicht vorhanden – in LocalGantry mindestens eine Datei in der Vorschau öffnen, dann Diagnose erneut.)");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Fehler: {ex.Message}");
            }

            sb.AppendLine();
            sb.AppendLine("  PdfOcrTrace – Vorschau-bezogene Zeilen (gefiltert, letzte 40 Treffer):");
            try
            {
                // A missing or blank path and a missing file both get the same placeholder line.
                if (string.IsNullOrWhiteSpace(pdfOcrTracePath) || !File.Exists(pdfOcrTracePath))
                {
                    sb.AppendLine("    (kein PdfOcrTrace.log oder Pfad unbekannt)");
                }
                else
                {
                    // Reads the whole trace, keeps the preview-related lines, then prints the last
                    // 40 matches. With 100 matches, off is 60 and matches 60 to 99 are printed.
                    string[] all = ReadAllLinesShared(pdfOcrTracePath);
                    var filtered = new List<string>();
                    foreach (string L in all)
                    {
                        if (ZeileIstVorschauRelevant(L))
                            filtered.Add(L);
                    }

                    int take = Math.Min(40, filtered.Count);
                    int off = Math.Max(0, filtered.Count - take);
                    if (filtered.Count == 0)
                        sb.AppendLine("    (keine passenden Zeilen – Trace aus älterer App-Version oder Vorschau noch nicht genutzt)");
                    else
                        for (int i = off; i < filtered.Count; i++)
                            sb.AppendLine("    | " + filtered[i]);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"    Fehler: {ex.Message}");
            }

            sb.AppendLine();
            sb.AppendLine("  Kurz-Interpretation (Support):");
            // These interpretation lines are fixed text and are printed whether or not any log was
            // found.
            sb.AppendLine(
                "    • „Modus: Shell-Thumbnail“ + z. B. .dwg/.dxf: Windows/Handler liefert die Zeichnung; in Logs oft 256×256 oder 100×100 trotz großer Anforderung → Explorer-Vorschaupipeline/Autodesk-Handler liefert nicht mehr (kein App-Fehler). Hochskalieren wirkt „verpixelt“.");
            sb.AppendLine(
                "    • Kein Shell-Thumbnail + kein eingebettetes PNG: Datei gesperrt, beschädigter DWG, Netzpfad/Cache oder Vorschau-Handler ohne Bildexport.");
            sb.AppendLine(
                "    • „WebView2“ + PDF/Bild: Andere Fehlerquelle (Runtime, GPU, Richtlinien); CoreWebView2=null → WebView nicht initialisiert.");
            sb.AppendLine(
                "    • „Highlight abgebrochen: WebView nicht sichtbar“ bei Nicht-PDF: meist erwartbar (Highlight läuft in WebView, reinen Shell-Bildern nicht zuzuordnen).");
            sb.AppendLine(
                "    • „Vorschau fehlgeschlagen“ im App-Protokoll: Meldung aus der App; mit Dateipfad zur betroffenen Datei vergleichen.");
            sb.AppendLine(
                "    • „ODA DWG→DXF (Vorschau)“ und „DWG→DXF ODA:“ in PdfOcrTrace/SupportSession: Konverter-Pfad, Dauer, Cache; die App löst ODAFileConverter.exe über Einstellung, Standardpfad, Ordner unter Programme\\ODA, PATH sowie Uninstall/InstallLocation in der Registry — wenn nichts greift, manuell in den Einstellungen wählen.");
        }

        /// <summary>
        /// Case-insensitive substring tests, checked in order, and the first hit returns true. A
        /// "[Suche]" line that fails its three sub-conditions is not rejected; it still falls
        /// through to the later tests, so one that also contains "Vorschau" and "PDF" is kept.
        /// </summary>
        private static bool ZeileIstVorschauRelevant(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;
            if (line.Contains("UpdatePreview", StringComparison.OrdinalIgnoreCase))
                return true;
            if (line.Contains("Shell-Thumbnail", StringComparison.OrdinalIgnoreCase))
                return true;
            if (line.Contains("WebView nicht sichtbar", StringComparison.OrdinalIgnoreCase))
                return true;
            if (line.Contains("CoreWebView2", StringComparison.OrdinalIgnoreCase))
                return true;
            if (line.Contains("[Vorschau]", StringComparison.OrdinalIgnoreCase))
                return true;
            if (line.Contains("[Suche]", StringComparison.OrdinalIgnoreCase))
            {
                if (line.Contains("Klick auf Suchergebnis", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (line.Contains("TextExtractor", StringComparison.OrdinalIgnoreCase)
                    && line.Contains("abgeschlossen", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (line.Contains("Start:", StringComparison.OrdinalIgnoreCase)
                    && line.Contains("UpdatePreview", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // Needs both "Vorschau" and either "PDF" or "Highlight". A line with "Vorschau" alone
            // does not match here, although "[Vorschau]" with brackets matched earlier.
            if (line.Contains("Vorschau", StringComparison.OrdinalIgnoreCase)
                && (line.Contains("PDF", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("Highlight", StringComparison.OrdinalIgnoreCase)))
                return true;
            if (line.Contains("[Crash]", StringComparison.OrdinalIgnoreCase))
                return true;
            if (line.Contains("[startup]", StringComparison.OrdinalIgnoreCase))
                return true;
            if (line.Contains("[PdfOcrTrace]", StringComparison.OrdinalIgnoreCase))
                return true;
            if (line.Contains("[Scan]", StringComparison.OrdinalIgnoreCase))
                return true;
            if (line.Contains("[Session]", StringComparison.OrdinalIgnoreCase))
                return true;
            if (line.Contains("DWG→DXF ODA", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// Recommended model names checked against /api/tags. A name here must match exactly, or
        /// with a further ":tag", to count as installed.
        /// </summary>
        private static readonly string[] EmpfohleneModelle =
            new[] { "llama3.2:3b", "nomic-embed-text" };
    }
}
