/*
 * Immutable records describing a document; section summaries point to source units by id, and the
 * map holds those units alongside sections and document-wide lists.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public sealed record DocumentSectionSummary(
    string SectionId,
    string Title,
    string Summary,
    IReadOnlyList<string> SourceUnitIds,
    IReadOnlyList<string> AtomicFacts,
    IReadOnlyList<string> Uncertainties);

/// <summary>
/// Record equality compares these list members by reference, not content.
/// </summary>
public sealed record DocumentMap(
    IReadOnlyList<SourceUnit> SourceUnits,
    IReadOnlyList<DocumentSectionSummary> Sections,
    IReadOnlyList<string> Entities,
    IReadOnlyList<string> TableOverviews,
    IReadOnlyList<string> Conflicts,
    IReadOnlyList<string> Uncertainties,
    IReadOnlyList<string> Diagnostics);
