/*
 * Holds init-only settings for a claim audit: hierarchy variant H0, OCR flag, optional semantic
 * checker, 30-second budget and the not-evidenced marker text.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public sealed class ClaimAuditOptions
{
    public HierarchyVariant Variant { get; init; } = HierarchyVariant.H0;
    public bool OcrDocument { get; init; }
    public ISemanticClaimChecker? SemanticChecker { get; init; }
    public TimeSpan AuditBudget { get; init; } = TimeSpan.FromSeconds(30);
    public string NotEvidencedMarker { get; init; } = "nicht im Dokument belegt";
}
