namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>
/// Outcome of one claim audit; DocumentMap is null when the audit stopped before building it, and
/// FinalizedResponse equals OriginalResponse unless the answer was annotated or repaired.
/// </summary>
public sealed record ClaimAuditResult(
    HierarchyVariant Variant,
    string OriginalResponse,
    string FinalizedResponse,
    DocumentMap? DocumentMap,
    IReadOnlyList<AtomicClaim> Claims,
    IReadOnlyList<ClaimAuditDecision> Decisions,
    bool RepairAttempted,
    bool Cancelled,
    bool TimedOut,
    long ElapsedMilliseconds,
    IReadOnlyList<string> Diagnostics);
