/*
 * Turns a model answer into numbered atomic claims and then links each claim to source units of a
 * DocumentMap. Extract removes [QUELLE] blocks and splits the rest into sentences and lines. It
 * drops short or metadata pieces, then gathers critical tokens from each remaining piece with the
 * static regexes, picks a claim type by the first matching regex in a fixed order and flags
 * negations. AssignEvidence later scores every non-injection unit against each claim's tokens and
 * copies the claim with the best unit ids. Numeric claim types that match nothing fall back to a
 * looser context score.
 */
using System.Text.RegularExpressions;

namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>
/// Zerlegt eine Modellantwort in Stichpunkt-nahe Claims und verknüpft Evidenz-IDs.
/// </summary>
public static class AtomicClaimExtractor
{
    /// <summary>
    /// A split happens after sentence-ending punctuation followed by whitespace, except after the
    /// titles "Dr." and "Prof.", or at any run of newlines.
    /// </summary>
    private static readonly Regex SentenceSplit = new(@"(?<=[.!?])(?<!\b(?:Dr|Prof)\.)\s+|\n+", RegexOptions.Compiled);

    /// <summary>
    /// Matches digits with optional dot- or space-separated thousand groups and an optional
    /// two-digit decimal part before a currency, e.g. "1.234,56 EUR"; (?!\w) stops a currency that
    /// runs straight into a word.
    /// </summary>
    private static readonly Regex AmountRegex = new(
        @"\b\d{1,3}(?:[.\s]\d{3})*(?:[,.]\d{2})?\s*(?:EUR|USD|€|\$)(?!\w)|\b\d+[,.]\d{2}\s*(?:EUR|USD|€)(?!\w)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches any integer or decimal; used only as a late classification case and as a fallback
    /// token source.
    /// </summary>
    private static readonly Regex NumberRegex = new(
        @"\b\d+(?:[.,]\d+)?\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Accepts day-month-year with '.', '/' or '-' separators, or ISO yyyy-mm-dd, without checking
    /// that the values are valid dates.
    /// </summary>
    private static readonly Regex DateRegex = new(
        @"\b(?:\d{1,2}[./-]\d{1,2}[./-]\d{2,4}|\d{4}-\d{2}-\d{2})\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Case-sensitive: an uppercase prefix of one to five letters, an optional hyphen and at least
    /// two digits, or two or more capitals directly followed by digits.
    /// </summary>
    private static readonly Regex IdentifierRegex = new(
        @"\b(?:[A-Z]{1,5}-?\d{2,}[A-Z0-9\-]*|[A-Z]{2,}\d{2,})\b",
        RegexOptions.Compiled);

    /// <summary>
    /// The (?!\w) lookahead keeps the unit "m" from matching the start of a word such as "mit"
    /// after a number.
    /// </summary>
    private static readonly Regex MeasureRegex = new(
        @"\b\d+(?:[.,]\d+)?\s*(?:mm|cm|m²|m|km|kg|g|bar|°C|%|m3)(?!\w)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Word boundaries mean inflected forms not listed, such as "keiner", do not count as negation.
    /// </summary>
    private static readonly Regex NegationRegex = new(
        @"\b(nicht|kein|keine|keinen|ohne|niemals|nirgends)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The second alternative takes any two consecutive capitalised words, which in German also
    /// catches noun phrases; ExtractCriticalTokens filters those.
    /// </summary>
    private static readonly Regex NameHintRegex = new(
        @"\b(?:Herr|Frau|Dr\.|Prof\.)\s+[A-ZÄÖÜ][a-zäöüß]+(?:\s+[A-ZÄÖÜ][a-zäöüß]+)?\b|\b[A-ZÄÖÜ][a-zäöüß]+\s+[A-ZÄÖÜ][a-zäöüß]+\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns an empty list for null or blank input; EvidenceUnitIds stay empty until
    /// AssignEvidence runs.
    /// </summary>
    public static IReadOnlyList<AtomicClaim> Extract(string response)
    {
        // Source blocks are removed before splitting so their inner punctuation yields no claims;
        // a space replaces them to keep neighbouring words apart, and the lazy Singleline match
        // handles blocks spanning lines.
        var cleaned = QuelleTagRegex.Replace(response ?? string.Empty, " ").Trim();
        if (string.IsNullOrWhiteSpace(cleaned))
            return Array.Empty<AtomicClaim>();

        var claims = new List<AtomicClaim>();
        var pieces = SentenceSplit.Split(cleaned);
        var index = 0;
        foreach (var piece in pieces)
        {
            // Trim runs first so that leading bullet markers, and the spaces after them, can be
            // stripped.
            var claimText = piece.Trim().TrimStart('-', '•', '*', ' ');
            // Pieces under 8 characters, such as "Ja." or leftover bullet fragments, never become
            // claims.
            if (claimText.Length < 8)
                continue;
            if (MetaLineRegex.IsMatch(claimText))
                continue; // Checker-/Retry-Metadaten nicht als Claim werten.
            if (claimText.StartsWith("---", StringComparison.Ordinal))
                continue;

            // Counted only for kept pieces, so ids run claim-1, claim-2, … without gaps.
            index++;
            var tokens = ExtractCriticalTokens(claimText);
            var type = Classify(claimText, tokens);
            var negation = NegationRegex.IsMatch(claimText);

            claims.Add(new AtomicClaim(
                Id: $"claim-{index}",
                Text: claimText,
                ClaimType: type,
                CriticalTokens: tokens,
                EvidenceUnitIds: Array.Empty<string>(),
                IsNegation: negation || type == AtomicClaimType.Negation));
        }

        return claims;
    }

    /// <summary>
    /// Ordnet Claims nach Token-Overlap bzw. Tabellenzeile SourceUnits zu.
    /// </summary>
    public static IReadOnlyList<AtomicClaim> AssignEvidence(
        IReadOnlyList<AtomicClaim> claims,
        DocumentMap map,
        int maxEvidencePerClaim = 4)
    {
        // With no claims or no units the input list is returned unchanged, evidence ids still
        // empty.
        if (claims.Count == 0 || map.SourceUnits.Count == 0)
            return claims;

        // E.g. 0 becomes 1 and 20 becomes 8.
        maxEvidencePerClaim = Math.Clamp(maxEvidencePerClaim, 1, 8);
        var result = new List<AtomicClaim>(claims.Count);
        foreach (var claim in claims)
        {
            // Units flagged as prompt injection are never evidence; ties in overlap score are
            // ordered by the table-row bonus.
            var scored = map.SourceUnits
                .Where(u => !SourceUnitBuilder.IsPromptInjection(u))
                .Select(u => new { Unit = u, Score = ScoreOverlap(claim, u) })
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => SameTableRowBonus(claim, x.Unit, map.SourceUnits))
                .Take(maxEvidencePerClaim)
                .Select(x => x.Unit.Id)
                .ToList();

            // Fallback: if numeric/date claim matched nothing, attach units with matching context
            if (scored.Count == 0 && claim.ClaimType is AtomicClaimType.Amount or AtomicClaimType.Date or AtomicClaimType.Number or AtomicClaimType.Measure)
            {
                // This fallback has no row tie-break and only runs for Amount, Date, Number and
                // Measure claims.
                scored = map.SourceUnits
                    .Where(u => !SourceUnitBuilder.IsPromptInjection(u))
                    .Select(u => new { Unit = u, Score = ScoreContextualEvidence(claim, u) })
                    .Where(x => x.Score > 0)
                    .OrderByDescending(x => x.Score)
                    .Take(maxEvidencePerClaim)
                    .Select(x => x.Unit.Id)
                    .ToList();
            }

            // The result keeps the input order and count; each claim is a copy made with the
            // with-expression.
            result.Add(claim with { EvidenceUnitIds = scored });
        }

        return result;
    }

    /// <summary>
    /// Returns 0 for non-table units, +0.2 when any unit in the same table row contains a
    /// non-numeric critical token of at least 3 characters, otherwise -0.2, so an unrelated table
    /// row sorts below a plain unit with equal score.
    /// </summary>
    private static double SameTableRowBonus(AtomicClaim claim, SourceUnit unit, IReadOnlyList<SourceUnit> all)
    {
        if (!unit.Row.HasValue || string.IsNullOrEmpty(unit.TableId))
            return 0;
        var sameRow = all.Where(u => u.TableId == unit.TableId && u.Row == unit.Row)
            .Select(u => u.Text)
            .ToArray();
        return sameRow.Any(text =>
            claim.CriticalTokens.Any(t => t.Length >= 3 && !char.IsDigit(t[0]) && text.Contains(t, StringComparison.OrdinalIgnoreCase)))
            ? 0.2
            : -0.2;
    }

    /// <summary>
    /// First match wins. "Die Rechnung ist nicht bezahlt" yields tokens Rechnung and bezahlt, 2 ≤
    /// 4, so Negation; a negated claim with more tokens falls through to the other checks.
    /// </summary>
    private static AtomicClaimType Classify(string text, IReadOnlyList<string> tokens)
    {
        if (NegationRegex.IsMatch(text) && tokens.Count <= 4)
            return AtomicClaimType.Negation;
        if (AmountRegex.IsMatch(text))
            return AtomicClaimType.Amount;
        if (DateRegex.IsMatch(text))
            return AtomicClaimType.Date;
        if (MeasureRegex.IsMatch(text))
            return AtomicClaimType.Measure;
        if (IdentifierRegex.IsMatch(text))
            return AtomicClaimType.Identifier;
        if (NameHintRegex.IsMatch(text))
            return AtomicClaimType.Name;
        if (NumberRegex.IsMatch(text))
            return AtomicClaimType.Number;
        // Material words are checked last, so "Stahl 5 mm" is classified as Measure.
        if (Regex.IsMatch(text, @"\b(Stahl|Holz|Beton|Aluminium|Kupfer|Kunststoff)\b", RegexOptions.IgnoreCase))
            return AtomicClaimType.Material;
        return AtomicClaimType.General;
    }

    /// <summary>
    /// Collects tokens in priority order amount, date, measure, identifier, name, with
    /// case-insensitive deduplication; overlapping matches from different regexes can both be kept.
    /// </summary>
    private static List<string> ExtractCriticalTokens(string text)
    {
        var tokens = new List<string>();
        void Add(Regex rx)
        {
            foreach (Match m in rx.Matches(text))
            {
                var v = m.Value.Trim();
                if (v.Length > 0 && !tokens.Contains(v, StringComparer.OrdinalIgnoreCase))
                    tokens.Add(v);
            }
        }

        Add(AmountRegex);
        Add(DateRegex);
        Add(MeasureRegex);
        Add(IdentifierRegex);

        // Names: keep "Herr Muster"-style hits; skip matches starting with an article (e.g. "Der Kunde") or ending in a role word
        foreach (Match m in NameHintRegex.Matches(text))
        {
            var v = m.Value.Trim();
            // Drops article- or preposition-led phrases such as "Der Kunde" that NameHintRegex
            // also matches.
            if (Regex.IsMatch(v, @"^(Der|Die|Das|Ein|Eine|Laut|Beim|Zum|Zur|Vom|Mit)\s+", RegexOptions.IgnoreCase))
                continue;
            var last = v.Split(' ').LastOrDefault() ?? "";
            if (IsArticleOrRole(last))
                continue;
            if (v.Length > 0 && !tokens.Contains(v, StringComparer.OrdinalIgnoreCase))
                tokens.Add(v);
        }

        // Fallback: plain numbers, then content words when no cue tokens were found
        if (tokens.Count == 0)
            Add(NumberRegex);

        // Content words need at least four letters or digits; stopwords are skipped.
        if (tokens.Count == 0)
        {
            foreach (Match m in Regex.Matches(text, @"[A-Za-zÄÖÜäöüß0-9]{4,}"))
            {
                var w = m.Value;
                if (IsStopword(w)) continue;
                if (!tokens.Contains(w, StringComparer.OrdinalIgnoreCase))
                    tokens.Add(w);
                // At most 6 fallback words are taken.
                if (tokens.Count >= 6) break;
            }
        }

        return tokens;
    }

    /// <summary>
    /// Score is the share of needles found in the unit text. E.g. 3 of 4 needles in a table cell
    /// gives 0.75 + 0.05 = 0.8, halved to 0.4 if OCR confidence is 0.6.
    /// </summary>
    private static double ScoreOverlap(AtomicClaim claim, SourceUnit unit)
    {
        var needles = claim.CriticalTokens
            .Where(t => !Regex.IsMatch(t, @"^(Der|Die|Das|Ein|Eine)\s+", RegexOptions.IgnoreCase))
            .ToList();
        // Also derive name/identifier needles directly from claim text (critical tokens filter article removal)
        foreach (Match nm in Regex.Matches(claim.Text, @"\b[A-ZÄÖÜ][A-Za-zÄÖÜäöüß0-9\-]{2,}\b"))
        {
            var w = nm.Value;
            if (IsStopword(w) || IsArticleOrRole(w)) continue;
            if (w.Equals("EUR", StringComparison.OrdinalIgnoreCase) ||
                w.Equals("USD", StringComparison.OrdinalIgnoreCase)) continue;
            if (!needles.Contains(w, StringComparer.OrdinalIgnoreCase))
                needles.Add(w);
        }

        if (needles.Count == 0)
            return 0;

        // The normalised check lets a needle match unit text where the same words are split by
        // line breaks or repeated spaces.
        var hit = needles.Count(t =>
            unit.Text.Contains(t, StringComparison.OrdinalIgnoreCase) ||
            Normalize(unit.Text).Contains(Normalize(t), StringComparison.OrdinalIgnoreCase));

        if (hit == 0)
            return 0;

        var score = (double)hit / needles.Count;
        if (unit.Kind is SourceUnitKind.TableRow or SourceUnitKind.TableCell)
            score += 0.05;
        // Confidence in (0, 0.75) and confidence ≤ 0 exclude each other, so at most one halving
        // applies; 0.75 and above keeps the full score.
        if (unit.IsOcr && unit.OcrConfidence > 0 && unit.OcrConfidence < 0.75)
            score *= 0.5;
        if (unit.IsOcr && unit.OcrConfidence <= 0)
            score *= 0.5;
        return score;
    }

    private static string Normalize(string s) =>
        Regex.Replace((s ?? "").ToLowerInvariant(), @"\s+", " ").Trim();

    /// <summary>
    /// Lowercasing first means capitalised forms such as "Dokument" are also stopwords.
    /// </summary>
    private static bool IsStopword(string token) =>
        token.ToLowerInvariant() switch
        {
            "dass" or "diese" or "dieser" or "dieses" or "einem" or "einer" or "wurde" or "werden"
                or "nicht" or "auch" or "sowie" or "durch" or "nach" or "dokument" or "angabe"
                or "beträgt" or "lautet" => true,
            _ => false
        };

    /// <summary>
    /// Articles and field labels; ExtractCriticalTokens uses it for the last word of a name match,
    /// ScoreOverlap for single capitalised words.
    /// </summary>
    private static bool IsArticleOrRole(string token) =>
        token.ToLowerInvariant() switch
        {
            "der" or "die" or "das" or "den" or "dem" or "des" or "ein" or "eine"
                or "rechnung" or "rechnungsnummer" or "rechnungsdatum" or "gesamtbetrag" or "endbetrag"
                or "betrag" or "datum" or "kunde" or "material" or "prüfdruck" or "position" or "firma"
                or "lieferadresse" => true,
            _ => false
        };

    /// <summary>
    /// Adds 0.4 when the unit holds a value of the claim's kind, then 0.25 for each claim word of
    /// four or more letters found in the unit, repeats included. E.g. "Gesamtbetrag 1.200,00 EUR"
    /// against "Gesamtbetrag in EUR" scores 0.4 + 0.25 = 0.65; Number claims get only word points.
    /// </summary>
    private static double ScoreContextualEvidence(AtomicClaim claim, SourceUnit unit)
    {
        var score = 0.0;
        if (claim.ClaimType == AtomicClaimType.Amount && Regex.IsMatch(unit.Text, @"\b(?:EUR|USD)\b|[€$]", RegexOptions.IgnoreCase))
            score += 0.4;
        if (claim.ClaimType == AtomicClaimType.Date && Regex.IsMatch(unit.Text, @"\b\d{1,2}[./-]\d{1,2}[./-]\d{2,4}\b|\b\d{4}-\d{2}-\d{2}\b"))
            score += 0.4;
        if (claim.ClaimType == AtomicClaimType.Measure && Regex.IsMatch(unit.Text, @"\b\d+(?:[.,]\d+)?\s*(?:mm|cm|m²|m|km|kg|g|bar|°C|%|m3)(?!\w)", RegexOptions.IgnoreCase))
            score += 0.4;

        // Word overlap between claim and unit
        foreach (Match m in Regex.Matches(claim.Text, @"[A-Za-zÄÖÜäöüß]{4,}"))
        {
            var w = m.Value;
            if (IsStopword(w)) continue;
            if (unit.Text.Contains(w, StringComparison.OrdinalIgnoreCase))
                score += 0.25;
        }

        return score;
    }

    /// <summary>
    /// Anchored at the start, so only pieces beginning with these tags are dropped.
    /// </summary>
    private static readonly Regex MetaLineRegex = new(
        @"^(\[Hinweis\]|\[Fehler\]|\[Analyse abgebrochen\]|\[ENTFERNT\]|▶)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex QuelleTagRegex = new(
        @"\[QUELLE\].*?\[/QUELLE\]",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
}
