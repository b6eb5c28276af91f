/*
 * Immutable record of one claim's audit verdict: reason, matched evidence ids, diagnostics, and
 * whether the semantic checker ran.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public sealed record ClaimAuditDecision(
    string ClaimId,
    EvidenceVerdict Verdict,
    string Reason,
    bool UsedSemanticChecker,
    IReadOnlyList<string> MatchedEvidenceIds,
    IReadOnlyList<string> Diagnostics);
