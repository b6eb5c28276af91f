/*
 * Declares three evidence verdicts and an asynchronous checker that tests one atomic claim against
 * given source units, returning a nullable decision.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public enum EvidenceVerdict
{
    Supported,
    Contradicted,
    NotEnoughEvidence,
}

/// <summary>Prüft eine Aussage gegen begrenzten Nachweistext.</summary>
public interface ISemanticClaimChecker
{
    Task<ClaimAuditDecision?> CheckAsync(
        AtomicClaim claim,
        IReadOnlyList<SourceUnit> evidenceUnits,
        CancellationToken cancellationToken = default);
}
