/*
 * Immutable value record for one claim: its text, type, critical tokens, linked evidence unit ids
 * and a negation flag.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public sealed record AtomicClaim(
    string Id,
    string Text,
    AtomicClaimType ClaimType,
    IReadOnlyList<string> CriticalTokens,
    IReadOnlyList<string> EvidenceUnitIds,
    bool IsNegation);
