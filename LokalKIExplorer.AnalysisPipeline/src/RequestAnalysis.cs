namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>
/// Result of analyzing a user request before it is sent to the local AI model.
/// </summary>
/// <param name="TaskType">Classified task type.</param>
/// <param name="SubQuestions">Derived sub-questions when the request is compositional.</param>
/// <param name="RequiresMultipleSources">Whether the answer likely needs evidence spread across multiple source units or documents.</param>
/// <param name="RequiresComparison">Whether the request asks to compare two or more things.</param>
/// <param name="RequiresReasoning">Whether the request asks for analytical reasoning beyond direct lookup.</param>
/// <param name="RequestedDetail">Requested level of detail.</param>
/// <param name="Complexity">Overall complexity estimate.</param>
public sealed record RequestAnalysis(
    string TaskType,
    IReadOnlyList<string> SubQuestions,
    bool RequiresMultipleSources,
    bool RequiresComparison,
    bool RequiresReasoning,
    string RequestedDetail,
    ComplexityAnalysis Complexity);
