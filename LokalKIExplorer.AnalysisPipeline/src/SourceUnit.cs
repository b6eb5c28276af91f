/*
 * A located piece of document text: its kind, character span, page, section, table cell position,
 * and OCR confidence and diagnostics.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public sealed record SourceUnit(
    string Id,
    SourceUnitKind Kind,
    string Text,
    int CharStart,
    int CharEnd,
    int? Page,
    string? SectionId,
    string? TableId,
    int? Row,
    int? Column,
    string? Header,
    bool IsOcr,
    double OcrConfidence,
    IReadOnlyList<string> Diagnostics);
