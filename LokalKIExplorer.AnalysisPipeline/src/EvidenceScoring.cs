/*
 * Decides whether a query should move from the primary model to the escalation model. It builds a
 * list of reasons from complexity signals, optional evidence signals and optional extra reason
 * strings. EscalationDecision.None with the primary model comes back when escalation is disabled,
 * no escalation model is named, or no reason applies.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public sealed record EvidenceSignals(
    bool Answerable,
    double Confidence,
    bool HasConflicts,
    int SupportingChunkCount,
    bool WeakEvidence,
    IReadOnlyList<string> MissingInformation);

public static class EscalationEvaluator
{
    public static EscalationDecision Evaluate(
        AnalysisModeConfig config,
        ComplexityAnalysis complexity,
        EvidenceSignals? evidence = null,
        IEnumerable<string>? benchReasons = null)
    {
        if (!config.AllowEscalation || string.IsNullOrWhiteSpace(config.EscalationModel))
            return EscalationDecision.None(config.PrimaryModel);

        var reasons = new List<string>();
        if (complexity.RuleScore >= config.ComplexityEscalateMinScore) reasons.Add("rule_score_complex");
        if (complexity.DetectedSignals.Contains("multiple_sub_questions")) reasons.Add("multiple_sub_questions");
        if (complexity.DetectedSignals.Contains("contradiction_check") || (evidence?.HasConflicts ?? false))
            reasons.Add("conflicting_evidence");
        // Uses the same 0.45 confidence threshold as EvidenceGate.
        if (evidence is not null && (evidence.WeakEvidence || evidence.Confidence < 0.45)) reasons.Add("weak_evidence");
        // Needs answerable evidence spread over at least four chunks on a question not rated
        // Simple.
        if (evidence is not null && evidence.Answerable && evidence.SupportingChunkCount >= 4 && complexity.RuleComplexity != RuleComplexity.Simple)
            reasons.Add("distributed_evidence");
        if (benchReasons is not null)
        {
            foreach (var reason in benchReasons)
            {
                // Reasons are trimmed before the duplicate check, so " weak_evidence" does not
                // repeat an existing entry. Blank entries are skipped.
                if (!string.IsNullOrWhiteSpace(reason) && !reasons.Contains(reason.Trim()))
                    reasons.Add(reason.Trim());
            }
        }

        if (reasons.Count == 0) return EscalationDecision.None(config.PrimaryModel);
        return new EscalationDecision(true, config.PrimaryModel, config.EscalationModel, reasons);
    }
}
