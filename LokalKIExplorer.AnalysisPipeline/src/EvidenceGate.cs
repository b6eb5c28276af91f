/*
 * Turns score-ranked retrieval chunks into an answerability verdict, a confidence and an
 * escalation hint. Assess keeps the highest-scoring chunks and rejects outright when the best
 * score is below 0.15. It lowers confidence when DetectSimpleConflicts raises a flag, and
 * recommends escalation only when the config allows it.
 */
using System.Text.RegularExpressions;
using System.Linq;

namespace LokalKIExplorer.AnalysisPipeline;

public sealed record EvidenceChunk(string Id, string Text, double Score);

public sealed record EvidenceAssessment(
    bool Answerable,
    IReadOnlyList<string> SupportingChunkIds,
    IReadOnlyList<string> MissingInformation,
    IReadOnlyList<string> Contradictions,
    double Confidence,
    bool EscalationRecommended,
    string EscalationReason);

public static class EvidenceGate
{
    public static EvidenceAssessment Assess(
        string query,
        IReadOnlyList<EvidenceChunk> chunks,
        AnalysisModeConfig config,
        int maxChunks)
    {
        // The requested count is forced into the range 1 to MaxChunksToModel, so a request of 0
        // still keeps one chunk.
        maxChunks = Math.Clamp(maxChunks, 1, config.MaxChunksToModel);
        var ranked = chunks.OrderByDescending(c => c.Score).Take(maxChunks).ToList();
        var ids = ranked.Select(c => c.Id).ToList();
        if (ranked.Count == 0 || ranked[0].Score < 0.15)
        {
            return new EvidenceAssessment(false, Array.Empty<string>(), new[] { "no_relevant_chunks" }, Array.Empty<string>(), 0, false, "");
        }

        var contradictions = DetectSimpleConflicts(ranked);
        var top = ranked[0].Score;
        var confidence = Math.Clamp(top, 0, 1);
        // A conflict costs 0.25 but never drops confidence below 0.2: a top score of 0.5 gives
        // 0.25, and 0.3 gives 0.2.
        if (contradictions.Count > 0) confidence = Math.Max(0.2, confidence - 0.25);

        var weak = confidence < 0.45 || ranked.Count < 1;
        var escalate = config.AllowEscalation && (contradictions.Count > 0 ||
                                                  weak);

        // Weak evidence can still be answerable. For example, a top score of 0.6 with a conflict
        // gives confidence 0.35, which is weak, yet 0.6 ≥ 0.35 keeps it answerable.
        return new EvidenceAssessment(
            Answerable: !weak || ranked[0].Score >= 0.35,
            SupportingChunkIds: ids,
            MissingInformation: weak ? new[] { "weak_top_score" } : Array.Empty<string>(),
            Contradictions: contradictions,
            Confidence: confidence,
            EscalationRecommended: escalate,
            EscalationReason: escalate ? (contradictions.Count > 0 ? "conflicting_evidence" : "weak_evidence") : "");
    }

    private static List<string> DetectSimpleConflicts(List<EvidenceChunk> ranked)
    {
        var issues = new List<string>();
        // Gathers up to eight distinct numeric tokens across chunks without comparing their
        // values. Three or more tokens plus two chunks scoring above 0.4 only mark a possible
        // divergence.
        var numbers = ranked.SelectMany(c => Regex.Matches(c.Text, @"\b\d+[.,]?\d*\b").Select(m => m.Value)).Distinct().Take(8)
            .ToList();
        if (numbers.Count >= 3 && ranked.Count >= 2 && ranked[0].Score > 0.4 && ranked[1].Score > 0.4)
            issues.Add("numeric_divergence_possible");
        return issues;
    }
}
