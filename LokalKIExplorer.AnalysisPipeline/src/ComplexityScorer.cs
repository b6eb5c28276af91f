/*
 * Scores how complex a query is by adding points for signals found through regular expressions and
 * keyword lists, then maps the total to Simple, Medium or Complex using ComplexityThresholds.
 * Analyze is the only entry point. It trims and lower-cases the query once and passes the text to
 * private counters and to ContainsAny, which share no state. Each detected signal adds 2 or 1
 * points and appends its name to DetectedSignals, so the score ranges from 0 to 13. The counts of
 * words, sentences and question-mark runs are returned alongside the score.
 */
using System.Text.RegularExpressions;

namespace LokalKIExplorer.AnalysisPipeline;

public sealed record ComplexityAnalysis(
    int RuleScore,
    RuleComplexity RuleComplexity,
    IReadOnlyList<string> DetectedSignals,
    int QuestionMarkCount,
    int WordCount,
    int SentenceCount)
{
    /// <summary>
    /// Derived from RuleComplexity, so it is left out of JSON output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsComplex => RuleComplexity == RuleComplexity.Complex;
}

/// <summary>
/// Both bounds are inclusive: a score up to SimpleMax is Simple, a score up to MediumMax is Medium,
/// and anything higher is Complex.
/// </summary>
public sealed record ComplexityThresholds(int SimpleMax, int MediumMax)
{
    /// <summary>
    /// With these defaults, scores 0 to 2 are Simple, 3 to 5 Medium and 6 or more Complex, so a
    /// single 2-point signal alone stays Simple.
    /// </summary>
    public static ComplexityThresholds Default { get; } = new(SimpleMax: 2, MediumMax: 5);
}

public static class ComplexityScorer
{
    private static readonly string[] CompareWords =
        ["vergleiche", "vergleich", "unterschied", "unterschiede", "bewerte", "bewertung"];

    private static readonly string[] CauseWords =
        ["warum", "weshalb", "ursache", "ursachen", "auswirkung", "auswirkungen", "folgen", "begründe", "begruende"];

    private static readonly string[] ContradictionWords =
        ["widerspruch", "widersprüche", "widersprueche", "widersprüchlich", "widerspruechlich",
         "widerspruech", "widersprechen", "widerspricht", "widerspreche", "widersprochen"];

    private static readonly string[] SummaryWords =
        ["fasse zusammen", "zusammenfassen", "zusammenfassung", "überblick", "ueberblick"];

    /// <summary>
    /// A null or blank query yields score 0, Simple, no signals and a sentence count of 1. Example
    /// with the defaults: "Vergleiche A und B: warum ist B teurer?" gets comparison_or_evaluation
    /// and cause_effect for 4 points, so it is Medium.
    /// </summary>
    public static ComplexityAnalysis Analyze(string? query, ComplexityThresholds? thresholds = null)
    {
        thresholds ??= ComplexityThresholds.Default;
        var q = query?.Trim() ?? "";
        var lower = q.ToLowerInvariant();
        var signals = new List<string>();
        var score = 0;
        var wordCount = CountWords(q);
        // A run of . ! ? counts as one sentence end. The minimum is 1, so a query with no end mark
        // still has one sentence.
        var sentenceCount = Math.Max(1, Regex.Matches(q, "[.!?]+").Count);
        // A run such as "??" counts once.
        var questionMarkCount = Regex.Matches(q, "\\?+").Count;
        // Counts lines that begin with -, * or • followed by whitespace; (?m) lets ^ match at each
        // line start.
        var bulletSubQuestions = Regex.Matches(q, "(?m)^\\s*[-*•]\\s+").Count;
        var explicitSubQuestions = CountSubQuestions(q, questionMarkCount, bulletSubQuestions);

        if (explicitSubQuestions >= 2)
        {
            score += 2;
            signals.Add("multiple_sub_questions");
        }

        if (ContainsAny(lower, CompareWords))
        {
            score += 2;
            signals.Add("comparison_or_evaluation");
        }

        // Needs both a summary cue and one of "dokument", "datei" or "quellen". The cue is either
        // a keyword or "fasse" and "zusammen" with other words between them. The second part is a
        // substring test, so "dokumente" also counts.
        if ((ContainsAny(lower, SummaryWords) || Regex.IsMatch(lower, "\\bfasse\\b.+\\bzusammen\\b"))
            && (lower.Contains("dokument") || lower.Contains("datei") || lower.Contains("quellen")))
        {
            score += 2;
            signals.Add("multi_document_summary");
        }

        if (ContainsAny(lower, CauseWords))
        {
            score += 2;
            signals.Add("cause_effect");
        }

        // Catches two questions written without separate question marks: a question word, then
        // "und"/"sowie" or a comma or semicolon, then another question word. It is skipped when
        // the sub-question signal already fired, so those 2 points are never added twice.
        if (!signals.Contains("multiple_sub_questions")
            && (Regex.IsMatch(
                    lower,
                    @"\b(warum|weshalb|welche|was|wer|wie)\b.+\b(und|sowie)\b.+\b(welche|was|wer|wie|warum|weshalb)\b")
                || Regex.IsMatch(
                    lower,
                    @"\b(warum|weshalb|welche|was|wer|wie)\b.+[;,]\s*(?:warum|weshalb|welche|was|wer|wie)\b")))
        {
            score += 2;
            signals.Add("multiple_sub_questions");
        }

        if (ContainsAny(lower, ContradictionWords))
        {
            score += 2;
            signals.Add("contradiction_check");
        }

        // Words are runs of letters and digits, so "E-Mail" counts as two.
        if (wordCount > 25)
        {
            score += 1;
            signals.Add("long_query");
        }

        // Needs at least two different kinds of condition; repeats of one kind count only once.
        if (CountTemporalOrNumericConditions(lower) >= 2)
        {
            score += 1;
            signals.Add("multiple_conditions");
        }

        if (CountNamedDocHints(q) >= 2)
        {
            score += 1;
            signals.Add("multiple_named_sources");
        }

        var complexity = score <= thresholds.SimpleMax ? RuleComplexity.Simple
            : score <= thresholds.MediumMax ? RuleComplexity.Medium
            : RuleComplexity.Complex;

        return new ComplexityAnalysis(
            score,
            complexity,
            signals,
            questionMarkCount,
            wordCount,
            sentenceCount);
    }

    /// <summary>
    /// Returns the first count of 2 or more, checked in this order: question-mark runs, bullet
    /// lines, numbered items such as "1) ..." or "2. ...". If none reaches 2, it returns 1 when
    /// there is any question mark and 0 otherwise. Example: "Was kostet A? Was kostet B?" returns
    /// 2.
    /// </summary>
    private static int CountSubQuestions(string q, int questionMarks, int bullets)
    {
        if (questionMarks >= 2)
            return questionMarks;
        if (bullets >= 2)
            return bullets;
        var numbered = Regex.Matches(q, @"\b\d+[\).]\s+\S").Count;
        if (numbered >= 2)
            return numbered;
        return questionMarks >= 1 ? 1 : 0;
    }

    /// <summary>
    /// Counts maximal runs of letters and digits; blank input gives 0.
    /// </summary>
    private static int CountWords(string q) =>
        string.IsNullOrWhiteSpace(q)
            ? 0
            : Regex.Matches(q, @"\b[\p{L}\p{N}]+\b").Count;

    /// <summary>
    /// Each of the four tests adds at most 1: a four-digit year from 1900 to 2099, a decimal number
    /// such as "3,5", a range phrase, and a conditional word. The phrase tests are plain substring
    /// checks with no word boundaries.
    /// </summary>
    private static int CountTemporalOrNumericConditions(string lower)
    {
        var n = 0;
        if (Regex.IsMatch(lower, @"\b(19|20)\d{2}\b"))
            n++;
        if (Regex.IsMatch(lower, @"\b\d+[.,]\d+\b"))
            n++;
        if (lower.Contains("zwischen") || lower.Contains("bis zum") || lower.Contains("ab dem"))
            n++;
        if (lower.Contains("wenn") || lower.Contains("falls") || lower.Contains("sofern"))
            n++;
        return n;
    }

    /// <summary>
    /// Counts file names ending in pdf, doc, docx, xls, xlsx or txt, plus keyword-and-name
    /// mentions. It receives q rather than the lower-cased text so the capital-letter test can
    /// work. Example: "bericht.pdf und Projekt Alpha" gives 1 + 1 = 2.
    /// </summary>
    private static int CountNamedDocHints(string q)
    {
        var n = 0;
        n += Regex.Matches(q, @"\b[\w\-]+\.(pdf|docx?|xlsx?|txt)\b", RegexOptions.IgnoreCase).Count;
        // Only the keyword ignores case; the name after it must start with a capital letter.
        n += Regex.Matches(q, @"\b(?i:projekt|dokument|datei|akte)\s+[A-ZÄÖÜ][\w\-]+").Count;
        return n;
    }

    /// <summary>
    /// A keyword may end a compound and take a short ending ("vergleichen"), but may not run on
    /// into another word, as "folgen" into "folgende".
    /// </summary>
    private static bool ContainsAny(string hay, IEnumerable<string> needles) =>
        needles.Any(n => Regex.IsMatch(hay, Regex.Escape(n) + @"(?:e|en|n|s|es)?(?!\w)"));
}
