/*
 * Seven kinds of source unit, from paragraph and section through OCR fragment to list item.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public enum SourceUnitKind
{
    Paragraph,
    Section,
    TableCell,
    TableRow,
    OcrFragment,
    Heading,
    ListItem,
}
