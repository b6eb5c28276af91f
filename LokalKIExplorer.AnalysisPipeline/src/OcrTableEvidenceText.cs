namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>
/// Section markers in combined OCR document text (original OCR excerpt + table-structure block).
/// Evidence signals use the original OCR section only — never the table-structure block alone.
/// </summary>
public static class OcrTableEvidenceText
{
    public const string OriginalOcrHeader = "[ORIGINAL-OCR – alleinige Belegquelle]";
    public const string StructureHeader =
        "[OCR-TABELLENSTRUKTUR – nur Navigation/Zuordnung, keine zusätzliche Wahrheit]";
    public const string CombinedEnd = "[ENDE OCR-KONTEXT]";

    /// <summary>
    /// Returns null when the header is missing or the section is blank, so callers can fall back to
    /// other text.
    /// </summary>
    public static string? TryExtractOriginalOcrSection(string? combinedOrModelContext)
    {
        if (string.IsNullOrWhiteSpace(combinedOrModelContext))
            return null;
        if (!combinedOrModelContext.Contains(OriginalOcrHeader, StringComparison.Ordinal))
            return null;

        var start = combinedOrModelContext.IndexOf(OriginalOcrHeader, StringComparison.Ordinal);
        start += OriginalOcrHeader.Length;
        // Skips the line breaks after the header so the slice begins at the OCR text itself.
        while (start < combinedOrModelContext.Length &&
               combinedOrModelContext[start] is '\r' or '\n')
            start++;

        var end = combinedOrModelContext.Length;
        // The table-structure header ends the section first; the closing marker is used only when
        // that header is missing, and the text otherwise runs to the end of the string.
        var nextStruct = combinedOrModelContext.IndexOf(StructureHeader, start, StringComparison.Ordinal);
        if (nextStruct >= 0)
            end = nextStruct;
        else
        {
            var idxEnd = combinedOrModelContext.IndexOf(CombinedEnd, start, StringComparison.Ordinal);
            if (idxEnd >= 0)
                end = idxEnd;
        }

        if (end <= start)
            return null;

        // Only trailing whitespace is trimmed, because leading line breaks were already skipped.
        var slice = combinedOrModelContext.Substring(start, end - start).TrimEnd();
        return string.IsNullOrWhiteSpace(slice) ? null : slice;
    }

    /// <summary>
    /// Text used for evidence heuristics. An explicit evidence text wins; otherwise the original OCR
    /// section of a combined string is preferred, falling back to the full string.
    /// </summary>
    public static string ResolveEvidenceDocumentText(string? documentText, string? evidenceDocumentText = null)
    {
        if (!string.IsNullOrWhiteSpace(evidenceDocumentText))
            return evidenceDocumentText;
        var fromBundle = TryExtractOriginalOcrSection(documentText);
        if (!string.IsNullOrWhiteSpace(fromBundle))
            return fromBundle;
        // A null input becomes an empty string, so the result is never null.
        return documentText ?? string.Empty;
    }
}
