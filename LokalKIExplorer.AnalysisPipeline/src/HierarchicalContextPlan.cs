namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>
/// Explainable result of the deterministic pre-answer context hierarchy stage.
/// </summary>
/// <param name="SourceUnits">Normalized source units per document.</param>
/// <param name="Segments">Semantic segments of the document.</param>
/// <param name="SectionCards">Structured summary data per semantic section.</param>
/// <param name="DocumentCard">Aggregated project-level summary data.</param>
/// <param name="SelectedEvidence">Grounded evidence spans selected for the request, before budget trimming.</param>
/// <param name="IncludedEvidence">Evidence actually included in the prepared model context, in order.</param>
/// <param name="ModelContext">Prepared, section-structured model context for the downstream model call.</param>
/// <param name="Budget">Budget configuration used by the preparation.</param>
/// <param name="Enabled">Whether the hierarchy stage ran for this analysis pass.</param>
/// <param name="Cancelled">Whether the hierarchy stage was cancelled via <see cref="System.Threading.CancellationToken"/>.</param>
/// <param name="TimedOut">Whether the time budget was exceeded before the hierarchy stage finished.</param>
/// <param name="NoEvidence">Whether the request matched no valid evidence and the system must answer honestly.</param>
/// <param name="ElapsedMilliseconds">Total elapsed time of the hierarchy stage in milliseconds.</param>
/// <param name="Diagnostics">Non-fatal diagnostics produced during preparation.</param>
public sealed record HierarchicalContextPlan(
    IReadOnlyList<SourceUnit> SourceUnits,
    IReadOnlyList<TextSegment> Segments,
    IReadOnlyList<SectionCard> SectionCards,
    DocumentCard DocumentCard,
    IReadOnlyList<SelectedEvidence> SelectedEvidence,
    IReadOnlyList<SelectedEvidence> IncludedEvidence,
    string ModelContext,
    ContextBudget Budget,
    bool Enabled,
    bool Cancelled,
    bool TimedOut,
    bool NoEvidence,
    long ElapsedMilliseconds,
    IReadOnlyList<string> Diagnostics);
