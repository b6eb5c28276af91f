/*
 * Splits a German query into sub-questions and measures how good the split is. Analyze scores the
 * query with ComplexityScorer, picks a task-type label, and decomposes only when decomposition is
 * enabled and either the multiple-sub-questions signal is present or the rule score reaches the
 * configured minimum; otherwise the single normalized query is used. Splitting tries bulleted or
 * numbered lines first, then question marks, then clause boundaries before interrogatives, and
 * falls back to the whole query. Every result passes through LimitSubQuestions, which normalizes,
 * filters, deduplicates and caps the list. ComputeOverlapRate and ComputeCoverage compare
 * stop-word-free token sets to measure redundancy and how much of the query survives.
 */
using System.Text.RegularExpressions;

namespace LokalKIExplorer.AnalysisPipeline;

public static class QueryDecomposition
{
    /// <summary>
    /// Shared by HasHangingConjunction and NormalizeSubQuestion; it needs whitespace before the
    /// conjunction, so a lone "und" with nothing in front does not match.
    /// </summary>
    private static readonly Regex TrailingConjunctionRegex = new(
        @"\s+(?:und|sowie|oder|aber|doch)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex LeadingConjunctionRegex = new(
        @"^(?:und|sowie|oder|aber|doch)\s+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches strings made only of whitespace and punctuation, such as "?!" or " - ", which
    /// splitting can leave behind.
    /// </summary>
    private static readonly Regex PunctuationFragmentRegex = new(
        @"^[\s,;:\.\?!…\-–—]+$",
        RegexOptions.Compiled);

    public static RequestAnalysis Analyze(string query, AnalysisModeConfig config)
    {
        var complexity = ComplexityScorer.Analyze(query, null);
        var taskType = InferTaskType(query, complexity);
        var detail = config.RequestedDetail;
        var hasMultipleQuestions = complexity.DetectedSignals.Contains("multiple_sub_questions");
        var decompose = config.EnableQueryDecomposition
                        && (hasMultipleQuestions || complexity.RuleScore >= config.ComplexityDecomposeMinScore);

        IReadOnlyList<string> subQuestions = decompose
            ? SplitSubQuestions(query, config.MaxSubQuestions)
            : new[] { TrimQuery(query) };

        var multipleSources = complexity.DetectedSignals.Contains("multiple_named_sources")
                              || complexity.DetectedSignals.Contains("multi_document_summary");
        var comparison = complexity.DetectedSignals.Contains("comparison_or_evaluation");
        // Causal reasoning is also assumed for the analysis and comparison task types, even
        // without the cause_effect signal.
        var causal = complexity.DetectedSignals.Contains("cause_effect")
                     || taskType is "analysis" or "comparison";

        return new RequestAnalysis(taskType, subQuestions, multipleSources, comparison, causal, detail, complexity);
    }

    public static IReadOnlyList<string> LimitSubQuestions(IEnumerable<string> subs, int max)
    {
        // Zero or negative max is raised to 1; deduplication runs before Take so repeated
        // questions do not use up slots.
        max = Math.Max(1, max);
        return DeduplicateSubQuestions(subs.Select(NormalizeSubQuestion).Where(IsMeaningfulSubQuestion))
            .Take(max)
            .ToList();
    }

    public static bool HasHangingConjunction(string? subQuestion)
    {
        // End punctuation is removed first, so "Preis und?" becomes "Preis und" and counts as
        // hanging.
        var trimmed = (subQuestion ?? "").Trim().TrimEnd('?', '.', '!', '…').TrimEnd();
        return TrailingConjunctionRegex.IsMatch(trimmed);
    }

    public static bool IsMeaningfulSubQuestion(string? subQuestion)
    {
        var s = (subQuestion ?? "").Trim();
        if (s.Length == 0) return false;
        if (PunctuationFragmentRegex.IsMatch(s)) return false;
        var core = s.TrimEnd('?', '.', '!', '…', ',', ';').Trim();
        // Example: "Ja?" has the core "Ja" of length 2 and is rejected.
        if (core.Length < 3) return false;
        if (HasHangingConjunction(s)) return false;
        return true;
    }

    public static double ComputeOverlapRate(IReadOnlyList<string> subs)
    {
        if (subs == null || subs.Count < 2) return 0;

        var comparable = 0;
        var highOverlap = 0;
        for (int i = 0; i < subs.Count; i++)
        {
            var setI = TokenSet(subs[i]);
            for (int j = i + 1; j < subs.Count; j++)
            {
                comparable++;
                var setJ = TokenSet(subs[j]);
                // A pair with an empty token set still counts as comparable but never as high
                // overlap, so it lowers the rate.
                if (setI.Count == 0 || setJ.Count == 0) continue;
                var inter = setI.Intersect(setJ, StringComparer.OrdinalIgnoreCase).Count();
                var union = setI.Union(setJ, StringComparer.OrdinalIgnoreCase).Count();
                if (union <= 0) continue;
                // Jaccard similarity of at least 0.85 marks a redundant pair; with three
                // sub-questions there are three pairs, and one redundant pair gives 1/3.
                if (inter / (double)union >= 0.85) highOverlap++;
            }
        }

        return comparable == 0 ? 0 : highOverlap / (double)comparable;
    }

    /// <summary>Anteil der Tokens aus <paramref name="originalQuery"/>, die in den Sub-Fragen vorkommen.</summary>
    public static double ComputeCoverage(string originalQuery, IReadOnlyList<string> subs)
    {
        var all = TokenSet(originalQuery);
        // A query that is empty or made only of stop words counts as fully covered.
        if (all.Count == 0) return 1.0;
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in subs)
        {
            foreach (var tok in TokenSet(s))
                covered.Add(tok);
        }

        // Example: query tokens {preis, lieferzeit, garantie} with sub-questions covering preis
        // and garantie give 2/3.
        var hit = all.Count(t => covered.Contains(t));
        return hit / (double)all.Count;
    }

    private static IReadOnlyList<string> SplitSubQuestions(string query, int max)
    {
        var list = new List<string>();
        // Zeilen / Nummerierung
        foreach (Match mm in Regex.Matches(
                     query,
                     @"(?m)^\s*(?:[-*•]|[a-zA-Z]\s*[\)\.]|\d+[\).])\s+(.+)$"))
        {
            list.Add(mm.Groups[1].Value.Trim());
        }

        if (list.Count == 0)
        {
            // Mehrere ausdrückliche Fragen (Fragezeichen)
            var qMarks = Regex.Split(query, @"(?<=\?)\s+")
                .Select(NormalizeSubQuestion)
                .Where(IsMeaningfulSubQuestion)
                .ToList();

            if (qMarks.Count >= 2)
                list.AddRange(qMarks);
        }

        // The clause split replaces the list completely, including a lone list item, but only when
        // it yields at least two parts.
        if (list.Count < 2)
        {
            var clauses = SplitClauseQuestions(query);
            if (clauses.Count >= 2)
                list = clauses;
        }

        if (list.Count == 0)
            list.Add(TrimQuery(query));

        // A query that normalizes to nothing is filtered out here, so the returned list can be
        // empty.
        return LimitSubQuestions(list, max);
    }

    private static List<string> SplitClauseQuestions(string query)
    {
        var normalized = TrimQuery(query);
        if (normalized.Length == 0)
            return new List<string>();

        // Splits before an interrogative that follows a comma or semicolon, or follows
        // "und"/"sowie". Example: "Was kostet X, und warum steigt Y" splits after "und ", and
        // normalization turns the parts into "Was kostet X" and "warum steigt Y".
        var parts = Regex.Split(
                normalized,
                @"(?<=[,;])\s+(?=(?:warum|weshalb|welche|welcher|welches|was|wer|wie)\b)|" +
                @"(?<=\s(?:und|sowie)\s+)(?=(?:warum|weshalb|welche|welcher|welches|was|wer|wie)\b)",
                RegexOptions.IgnoreCase)
            .Select(NormalizeSubQuestion)
            .Where(IsMeaningfulSubQuestion)
            .ToList();

        if (parts.Count < 2)
            return new List<string>();

        var sub = new List<string>();
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            // Every clause part is made to end with a question mark, e.g. "Was kostet X?".
            if (!part.EndsWith('?'))
                part += '?';
            sub.Add(part);
        }

        return sub;
    }

    private static string InferTaskType(string query, ComplexityAnalysis c)
    {
        // The checks run in priority order, so a query that has both the comparison and
        // cause-effect signals is labelled "comparison".
        var q = (query ?? "").ToLowerInvariant();
        if (c.DetectedSignals.Contains("comparison_or_evaluation")) return "comparison";
        if (c.DetectedSignals.Contains("multi_document_summary") || q.Contains("zusammenfass") || Regex.IsMatch(q, @"\bfasse\b.+\bzusammen\b") || q.Contains("überblick") || q.Contains("ueberblick"))
            return "summary";
        if (c.DetectedSignals.Contains("multiple_sub_questions")) return "multi_question";
        if (c.DetectedSignals.Contains("cause_effect") || q.Contains("analysiere")) return "analysis";
        return "fact_question";
    }

    private static string TrimQuery(string? s) => NormalizeSubQuestion(s);

    private static string NormalizeSubQuestion(string? s)
    {
        var result = (s ?? "").Trim().TrimEnd(';');
        // Only one trailing and one leading conjunction are removed; "Preis und und" becomes
        // "Preis und", is still hanging and yields "".
        result = TrailingConjunctionRegex.Replace(result, "");
        result = LeadingConjunctionRegex.Replace(result, "");
        result = result.Trim().TrimEnd(',', ';', ':', '-', '–', '—').Trim();
        result = Regex.Replace(result, @"\s{2,}", " ");
        if (PunctuationFragmentRegex.IsMatch(result) || HasHangingConjunction(result))
            return "";
        return result;
    }

    /// <summary>
    /// Entfernt inhaltlich doppelte Sub-Fragen (ohne Beachtung von Groß-/Kleinschreibung, Endzeichen und Mehrfach-Leerzeichen).
    /// </summary>
    private static IEnumerable<string> DeduplicateSubQuestions(IEnumerable<string> subs)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in subs)
        {
            // The key drops trailing "?", "." and "!" and collapses whitespace; the first spelling
            // of each key is kept and input order is preserved.
            var key = Regex.Replace(s.TrimEnd('?', '.', '!').Trim(), @"\s+", " ");
            if (seen.Add(key))
                yield return s;
        }
    }

    private static HashSet<string> TokenSet(string? text)
    {
        // Interrogatives are stop words, so "Wie hoch ist X" and "Was ist X" share the same
        // tokens.
        var stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "und", "oder", "sowie", "der", "die", "das", "den", "dem", "ein", "eine", "einer", "ist", "sind", "war", "waren",
            "mit", "von", "zu", "im", "in", "auf", "für", "fuer", "bitte", "sie", "mir", "wie", "was", "wer", "welche",
            "welcher", "welches", "warum", "weshalb",
        };
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text)) return set;
        // Only lowercase runs of at least two letters from a–z, ä, ö, ü, ß or digits count as
        // tokens; any other character splits a word.
        foreach (Match mm in Regex.Matches(text.ToLowerInvariant(), @"[a-zäöüß0-9]{2,}"))
        {
            var w = mm.Value;
            if (stop.Contains(w)) continue;
            set.Add(w);
        }

        return set;
    }
}
