/*
 * Builds a DocumentMap from a document's source units. Units are grouped into sections, and the
 * sections are ordered by the earliest character offset they contain. Each section yields a
 * heading, up to 24 facts, a short summary, OCR-uncertainty markers and an optional table line.
 * Identifier and amount substrings found in the facts go into one global set, of which at most 40
 * are kept. A single numeric-conflict check then runs over all units. Build first splits raw text
 * with SourceUnitBuilder and then hands the units to BuildFromUnits.
 */
using System.Text.RegularExpressions;

namespace LokalKIExplorer.AnalysisPipeline;

public static class DocumentMapBuilder
{
    /// <summary>
    /// The amount must be followed by a currency code or symbol, as in "1.234,56 EUR" or "12.50 €".
    /// The (?!\w) stops a match where a currency code runs on into a longer word.
    /// </summary>
    private static readonly Regex AmountRegex = new(
        @"\b\d{1,3}(?:[.\s]\d{3})*(?:[,.]\d{2})?\s*(?:EUR|USD|€|\$)(?!\w)|\b\d+[,.]\d{2}\s*(?:EUR|USD|€)(?!\w)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex DateRegex = new(
        @"\b(?:\d{1,2}[./-]\d{1,2}[./-]\d{2,4}|\d{4}-\d{2}-\d{2})\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches codes such as "AB-12" or "INV12345": one to five capitals, an optional hyphen and at
    /// least two digits. It also matches digits, then letters, a hyphen and more digits.
    /// </summary>
    private static readonly Regex IdentifierRegex = new(
        @"\b(?:[A-Z]{1,5}-?\d{2,}|\d{2,}[A-Z]{1,4}-\d+)\b",
        RegexOptions.Compiled);

    public static DocumentMap Build(string documentText, bool ocrDocument = false, CancellationToken cancellationToken = default)
    {
        var units = SourceUnitBuilder.Build(documentText, ocrDocument);
        return BuildFromUnits(units, cancellationToken);
    }

    public static DocumentMap BuildFromUnits(IReadOnlyList<SourceUnit> units, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null or empty unit list does not throw. It gives an empty map whose only diagnostic is
        // the empty marker.
        if (units is null || units.Count == 0)
            return new DocumentMap(
                System.Array.Empty<SourceUnit>(),
                System.Array.Empty<DocumentSectionSummary>(),
                System.Array.Empty<string>(),
                System.Array.Empty<string>(),
                System.Array.Empty<string>(),
                System.Array.Empty<string>(),
                ["empty_document_map"]);

        // Units with no SectionId share "sec-0". Sorting by the minimum CharStart keeps sections
        // in document order, whatever their ids are.
        var sections = units
            .GroupBy(u => u.SectionId ?? "sec-0")
            .OrderBy(g => g.Min(x => x.CharStart))
            .ToList();

        var summaries = new List<DocumentSectionSummary>();
        // Comparison ignores case, so "ab-12" and "AB-12" are counted once.
        var facts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tables = new List<string>();
        var conflicts = new List<string>();
        var uncertainties = new List<string>();
        var diagnostics = new List<string> { $"source_units={units.Count}", $"sections={sections.Count}" };

        foreach (var section in sections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sectionUnits = section.ToList();
            var heading = sectionUnits.FirstOrDefault(u => u.Kind == SourceUnitKind.Heading)?.Text
                          ?? $"Abschnitt {section.Key}";

            var sectionFacts = ExtractAtomicFacts(sectionUnits);
            foreach (var f in sectionFacts)
            {
                // Only the matched identifier and amount substrings reach the global list, not the
                // whole fact text.
                foreach (Match m in IdentifierRegex.Matches(f)) facts.Add(m.Value);
                foreach (Match m in AmountRegex.Matches(f)) facts.Add(m.Value);
            }

            // Since && binds tighter than ||, an OCR unit counts as uncertain in two cases. Either
            // its confidence is above 0 and below 0.75, or any of its diagnostics mentions "ocr".
            // A confidence of exactly 0 alone does not mark it.
            var uncertain = sectionUnits.Where(u =>
                u.IsOcr && (u.OcrConfidence > 0 && u.OcrConfidence < 0.75 ||
                            u.Diagnostics.Any(d => d.Contains("ocr", StringComparison.OrdinalIgnoreCase))))
                .Select(u => $"ocr_uncertain:{u.Id}")
                .Distinct()
                .ToList();
            uncertainties.AddRange(uncertain);

            var summary = BuildSectionSummary(sectionUnits, sectionFacts);
            summaries.Add(new DocumentSectionSummary(
                section.Key,
                Truncate(heading, 120),
                summary,
                sectionUnits.Select(u => u.Id).ToList(),
                sectionFacts,
                uncertain));

            var tableUnits = sectionUnits.Where(u => u.Kind is SourceUnitKind.TableCell or SourceUnitKind.TableRow).ToList();
            if (tableUnits.Count > 0)
            {
                var tableHeader = tableUnits.Select(u => u.Header).FirstOrDefault(h => !string.IsNullOrWhiteSpace(h)) ?? "Tabelle";
                // Rows are the distinct Row values of TableRow units only; cells add to the unit
                // count but not to the row count.
                var rows = tableUnits.Where(u => u.Kind == SourceUnitKind.TableRow).Select(u => u.Row).Distinct().Count();
                tables.Add($"{tableHeader} ({rows} Zeilen; units={tableUnits.Count})");
            }
        }

        conflicts.AddRange(DetectNumericConflicts(units));
        if (conflicts.Count > 0) diagnostics.Add($"conflicts={conflicts.Count}");
        if (uncertainties.Count > 0) diagnostics.Add($"uncertainties={uncertainties.Count}");

        return new DocumentMap(
            units,
            summaries,
            facts.Take(40).ToList(),
            tables,
            conflicts,
            uncertainties.Distinct().ToList(),
            diagnostics);
    }

    /// <summary>
    /// Headings are skipped, and a cell with a header becomes "Header=Text". Text with an amount,
    /// date or identifier is kept, cut to 160 characters. Other text is kept only if it is at most
    /// 120 characters. The result is deduplicated without regard to case and capped at 24.
    /// </summary>
    private static List<string> ExtractAtomicFacts(IReadOnlyList<SourceUnit> units)
    {
        var facts = new List<string>();
        foreach (var u in units)
        {
            if (u.Kind == SourceUnitKind.Heading) continue;
            if (u.Kind == SourceUnitKind.TableCell && !string.IsNullOrWhiteSpace(u.Header))
            {
                facts.Add($"{u.Header}={u.Text}");
                continue;
            }
            if (AmountRegex.IsMatch(u.Text) || DateRegex.IsMatch(u.Text) || IdentifierRegex.IsMatch(u.Text))
                facts.Add(Truncate(u.Text, 160));
            else if (u.Text.Length <= 120)
                facts.Add(u.Text);
        }

        return facts.Distinct(StringComparer.OrdinalIgnoreCase).Take(24).ToList();
    }

    private static string BuildSectionSummary(IReadOnlyList<SourceUnit> units, IReadOnlyList<string> facts)
    {
        // Facts are preferred: the first six are joined with "; ". Only a section with no facts
        // falls back to its first four non-heading texts.
        if (facts.Count > 0)
            return Truncate(string.Join("; ", facts.Take(6)), 320);

        var text = string.Join(" ", units.Where(u => u.Kind != SourceUnitKind.Heading).Select(u => u.Text).Take(4));
        return Truncate(text, 320);
    }

    private static List<string> DetectNumericConflicts(IReadOnlyList<SourceUnit> units)
    {
        // Amounts are normalised before comparison, so differently written forms of one number do
        // not conflict.
        var amounts = units
            .SelectMany(u => AmountRegex.Matches(u.Text).Select(m => (Id: u.Id, Raw: m.Value)))
            .Select(x => (x.Id, Normalized: NormalizeNumber(x.Raw)))
            .Where(x => !string.IsNullOrEmpty(x.Normalized))
            .GroupBy(x => x.Normalized, StringComparer.Ordinal)
            .ToList();

        var distinct = amounts.Select(g => g.Key).Distinct().ToList();
        // Two or more distinct amounts produce one conflict entry listing up to four values. This
        // happens only in documents of at most 40 units; larger ones never report a conflict.
        if (distinct.Count >= 2 && units.Count <= 40)
            return ["amount_conflict:" + string.Join("|", distinct.Take(4))];

        return [];
    }

    /// <summary>
    /// Normalises the number as the claim auditor does, so "1.234,56 EUR" and "1234,56 EUR" both
    /// give "1234.56" and count as one amount.
    /// </summary>
    private static string NormalizeNumber(string raw) => DeterministicClaimAuditor.NormalizeAmountNumber(raw);

    /// <summary>
    /// Null becomes "". Longer text keeps max-1 characters plus "…", so the result is exactly max
    /// long: 200 characters with max 160 give 159 plus the ellipsis.
    /// </summary>
    private static string Truncate(string text, int max)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= max)
            return text ?? "";
        return text[..(max - 1)] + "…";
    }
}
