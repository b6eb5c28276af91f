/*
 * Declares two immutable records for analysis evidence: one selected evidence item with its source
 * units, location, OCR details and relevance score, and one character budget summary with
 * truncation counts and included and dropped evidence ids.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>
/// Section, table, row and OCR confidence are nullable, so an item may lack any location or
/// confidence value.
/// </summary>
public sealed record SelectedEvidence(
    string Id,
    string Text,
    IReadOnlyList<string> SourceUnitIds,
    string? SectionId,
    string? TableId,
    int? Row,
    bool IsOcr,
    double? OcrConfidence,
    double RelevanceScore,
    IReadOnlyList<string> CriticalTokens,
    IReadOnlyList<string> Diagnostics);

/// <summary>
/// Used and maximum character counts are stored separately from the BudgetExceeded flag.
/// </summary>
public sealed record ContextBudget(
    int MaxChars,
    int UsedChars,
    int TruncatedSegmentCount,
    int TruncatedEvidenceCount,
    bool BudgetExceeded,
    IReadOnlyList<string> TruncationDiagnostics,
    IReadOnlyList<string> IncludedEvidenceIds,
    IReadOnlyList<string> DroppedEvidenceIds);
