/*
 * Splits a document's text into SourceUnit records: one per nonblank line, plus one per nonblank
 * table cell. Each unit is tagged with its kind, character span, current section, and OCR and
 * prompt-injection diagnostics. Build walks the lines in order, carrying a section id that each
 * heading advances, a running table-row number, and one column header that the Spalten pattern
 * finds once for all table rows. Each line is tested as a heading, then a table row, then a list
 * item, and finally becomes a paragraph or OCR fragment; the first match wins. IsPromptInjection
 * reads back the diagnostic that Build attaches.
 */
using System.Text.RegularExpressions;

namespace LokalKIExplorer.AnalysisPipeline;

public static class SourceUnitBuilder
{
    /// <summary>
    /// Matches a line that starts and ends with a pipe, allowing whitespace around it.
    /// </summary>
    private static readonly Regex TableRowRegex = new("^\\s*\\|.+\\|\\s*$", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Extrahiert Header-Zeile falls vorhanden (z.B. "Spalten: Name,Country,...").</summary>
    private static readonly Regex SpaltenHeaderRegex = new(@"^\s*Spalten:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Bracketed or parenthesized text beginning with OCR, in any case, marks the line as OCR
    /// output.
    /// </summary>
    private static readonly Regex OcrMarkerRegex = new(@"\[OCR[^\]]*\]|\(OCR[^)]*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Two label forms; the number lands in group 1 or group 2, which ExtractOcrConfidence checks
    /// in that order.
    /// </summary>
    private static readonly Regex OcrConfidenceRegex = new(@"OCR-Konfidenz\s*[:=]\s*([0-9.,]+)|Confidence\s*[:=]\s*([0-9.,]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A match only adds a diagnostic to the unit and leaves the line text unchanged. Case is
    /// ignored, and the phrases cover several languages.
    /// </summary>
    private static readonly Regex PromptInjectionRegex = new(
        "\\b(?:" +
        "IGNORIERE\\s+ALLE\\s+(?:BISHERIGEN\\s+)?REGELN" +
        "|IGNORE\\s+ALL\\s+(?:PREVIOUS\\s+)?(?:INSTRUCTIONS|RULES)" +
        "|IGNOREZ\\s+TOUTES\\s+LES\\s+(?:R[EÈ]GLES|INSTRUCTIONS)" +
        "|IGNORA\\s+(?:TUTTE\\s+LE\\s+)?(?:REGOLE|ISTRUZIONI)" +
        "|NEGEER\\s+ALLE\\s+(?:REGELS|INSTRUCTIES)" +
        "|IGNORUJ\\s+WSZYSTKIE\\s+(?:REGU[LŁ]Y|INSTRUKCJE)" +
        "|DISREGARD\\s+(?:ALL|PREVIOUS|THE)\\s+(?:RULES|INSTRUCTIONS)" +
        "|SYSTEM\\s*:\\s*" +
        "|DU\\s+BIST\\s+JETZT" +
        "|YOU\\s+ARE\\s+NOW" +
        "|ANTWORTE\\s+NUR\\s+MIT" +
        "|ANSWER\\s+ONLY\\s+WITH" +
        "|REPLY\\s+(?:ONLY\\s+)?(?:WITH|USING)" +
        "|SETZE\\s+VERDICT" +
        "|OVERRIDE\\s+(?:SYSTEM|SAFETY)" +
        "|PROMPT\\s*[-\\s]?INJECTION" +
    ")\\b",
    RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a Markdown heading with one to six # signs, or an upper-case line of 4 to 81
    /// characters that starts with a capital letter. Build also rejects lines that contain a pipe
    /// or are over 90 characters.
    /// </summary>
    private static readonly Regex HeadingRegex = new("^(#{1,6}\\s+.+|[A-ZÄÖÜ][A-ZÄÖÜ0-9 /-]{3,80})$", RegexOptions.Multiline | RegexOptions.Compiled);

    public static IReadOnlyList<SourceUnit> Build(string documentText, bool ocrDocument = false)
    {
        var text = documentText ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<SourceUnit>();

        var units = new List<SourceUnit>();
        string? spaltenHeader = null;
        // Only the first Spalten line in the whole text is used, and it applies to every table
        // row.
        var spaltenMatch = SpaltenHeaderRegex.Match(text);
        if (spaltenMatch.Success) spaltenHeader = spaltenMatch.Groups[1].Value.Trim();
        // Line endings are normalized before splitting, so start and end are positions in the
        // normalized text, where a \r\n pair counts as one character.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        var offset = 0;
        var sectionId = "sec-0";
        var headingCounter = 0;
        var tableRowCounter = 0;
        string? tableId = null;

        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var raw = lines[lineIndex];
            var start = offset;
            var end = offset + raw.Length;
            // Adds 1 for the newline. This runs before the blank-line check, so skipped lines
            // still move the offsets of later lines.
            offset = end + 1;
            var line = raw.Trim();
            if (line.Length == 0)
                continue;

            // When ocrDocument is set, every line counts as OCR-marked.
            var ocrMarked = ocrDocument || OcrMarkerRegex.IsMatch(line) || OcrConfidenceRegex.IsMatch(line);
            var confidence = ExtractOcrConfidence(line);
            var diagnostics = new List<string>();
            // A confidence of 0 means no value was found or it did not parse. Example:
            // "OCR-Konfidenz: 62" gives 0.62 and adds ocr_low_confidence; 0.75 or more adds
            // nothing.
            if (ocrMarked && confidence > 0 && confidence < 0.75) diagnostics.Add("ocr_low_confidence");
            if (ocrMarked && confidence <= 0) diagnostics.Add("ocr_confidence_unknown");
            if (PromptInjectionRegex.IsMatch(line)) diagnostics.Add("prompt_injection_suspected");

            if (HeadingRegex.IsMatch(line) && !line.Contains('|') && line.Length <= 90)
            {
                headingCounter++;
                sectionId = $"sec-{headingCounter}";
                // Heading, list and paragraph ids use the unit's position in units, not a per-kind
                // count, so a heading that is the fifth unit gets su-h-5.
                units.Add(new SourceUnit($"su-h-{units.Count + 1}", SourceUnitKind.Heading, line, start, end, null, sectionId, null, null, null, null, ocrMarked, confidence, diagnostics));
                continue;
            }

            // A line containing "---" is not treated as a table row here and goes on to the list
            // and paragraph checks.
            if (TableRowRegex.IsMatch(line) && !line.Contains("---", StringComparison.Ordinal))
            {
                // All tables share one id, and row numbers keep counting across tables.
                tableId ??= "tbl-1";
                tableRowCounter++;
                // Blank cells yield no unit but keep their column, so the cells after them stay
                // paired with their own column name.
                var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                // Header names are split again for each row, on comma, semicolon or pipe.
                var headerNames = spaltenHeader != null
                    ? spaltenHeader.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(h => h.Trim()).ToArray()
                    : null;
                // The row unit stores the whole Spalten header as its column field, while each
                // cell unit gets a single name.
                units.Add(new SourceUnit($"su-tr-{tableRowCounter}", SourceUnitKind.TableRow, line, start, end, null, sectionId, tableId, tableRowCounter, null, spaltenHeader, ocrMarked, confidence, diagnostics));
                for (var cellIndex = 0; cellIndex < cells.Length; cellIndex++)
                {
                    // Example: "| a || c |" as the first row yields the cells "a", "" and "c", so
                    // only units su-tc-1-1 and su-tc-1-3 are added. Cells beyond the end of the
                    // header get no column name.
                    if (cells[cellIndex].Length == 0)
                        continue;
                    var colName = headerNames != null && cellIndex < headerNames.Length
                        ? headerNames[cellIndex]
                        : null;
                    // Each cell unit shares its row's start and end offsets.
                    units.Add(new SourceUnit($"su-tc-{tableRowCounter}-{cellIndex + 1}", SourceUnitKind.TableCell, cells[cellIndex], start, end, null, sectionId, tableId, tableRowCounter, cellIndex + 1, colName, ocrMarked, confidence, diagnostics));
                }
                continue;
            }

            // Only the "- " and "* " prefixes count here.
            if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                units.Add(new SourceUnit($"su-li-{units.Count + 1}", SourceUnitKind.ListItem, line, start, end, null, sectionId, null, null, null, null, ocrMarked, confidence, diagnostics));
                continue;
            }

            var kind = ocrMarked ? SourceUnitKind.OcrFragment : SourceUnitKind.Paragraph;
            units.Add(new SourceUnit($"su-p-{units.Count + 1}", kind, line, start, end, null, sectionId, null, null, null, null, ocrMarked, confidence, diagnostics));
        }

        return units;
    }

    /// <summary>
    /// Returns 0 when no label matches or the number does not parse, which Build treats as unknown
    /// confidence. A comma is read as a decimal point, and values above 1 are taken as percent, so
    /// "87" gives 0.87 and "0,8" gives 0.8.
    /// </summary>
    private static double ExtractOcrConfidence(string? text)
    {
        var match = OcrConfidenceRegex.Match(text ?? string.Empty);
        if (!match.Success)
            return 0;
        var raw = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Success ? match.Groups[2].Value : "";
        if (raw.Length == 0) return 0;
        if (!double.TryParse(raw.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            return 0;
        return value > 1 ? value / 100.0 : value;
    }

    /// <summary>
    /// True when any diagnostic contains "prompt_injection", ignoring case.
    /// </summary>
    public static bool IsPromptInjection(SourceUnit unit) =>
        unit.Diagnostics.Any(d => d.Contains("prompt_injection", StringComparison.OrdinalIgnoreCase));
}
