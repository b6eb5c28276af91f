namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>
/// Configuration for the optional pre-answer context hierarchy preparation.
/// </summary>
public sealed class PreAnswerHierarchyOptions
{
    /// <summary>
    /// Whether the hierarchy-based model-context preparation is enabled for this pass.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Upper bound for the prepared model context in characters.
    /// </summary>
    public int MaxContextChars { get; init; } = PreAnswerHierarchyDefaults.DefaultMaxContextChars;

    /// <summary>
    /// Maximum time budget for the preparation.
    /// </summary>
    public TimeSpan PlanBudget { get; init; } = PreAnswerHierarchyDefaults.DefaultPlanBudget;

    /// <summary>
    /// Whether the document is an OCR document.
    /// </summary>
    public bool OcrDocument { get; init; }

    /// <summary>
    /// Optional summarizer used during the preparation.
    /// </summary>
    public IContextSummarizer? Summarizer { get; init; }
}
