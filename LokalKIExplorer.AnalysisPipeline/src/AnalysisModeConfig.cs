/*
 * Turns an analysis mode into a fixed bundle of model names, limits and feature switches for the
 * pipeline, and turns an integer profile value into a mode. The pipeline would first pick a mode
 * from the profile, then read its settings.
 */
namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>
/// For passes its arguments by position, so reordering these parameters silently changes every
/// preset unless each argument list is reordered to match.
/// </summary>
public sealed record AnalysisModeConfig(
    AnalysisMode Mode,
    string PrimaryModel,
    string? EscalationModel,
    bool AllowEscalation,
    bool EnableQueryDecomposition,
    int MaxSubQuestions,
    int MaxRetrievalRuns,
    int MaxChunksToModel,
    int MaxGenerativeCalls,
    bool EnableEvidenceAssessment,
    bool EnableFinalAnswerCheck,
    string RequestedDetail,
    int ComplexityDecomposeMinScore,
    int ComplexityEscalateMinScore)
{
    /// <summary>
    /// An undefined enum value falls back to the Balanced settings. Only Thorough names an
    /// escalation model and allows escalation.
    /// </summary>
    public static AnalysisModeConfig For(AnalysisMode mode) => mode switch
    {
        AnalysisMode.Fast => new AnalysisModeConfig(
            AnalysisMode.Fast,
            "granite4.1:3b",
            null,
            false,
            false,
            1,
            1,
            2,
            1,
            false,
            false,
            "short",
            99,
            99),
        AnalysisMode.Balanced => new AnalysisModeConfig(
            AnalysisMode.Balanced,
            "granite4.1:3b",
            null,
            false,
            true,
            3,
            3,
            4,
            3,
            true,
            false,
            "normal",
            3,
            99),
        AnalysisMode.Thorough => new AnalysisModeConfig(
            AnalysisMode.Thorough,
            "granite4.1:3b",
            "qwen3.5:4b",
            true,
            true,
            5,
            5,
            6,
            5,
            true,
            true,
            "detailed",
            0,
            6),
        _ => For(AnalysisMode.Balanced),
    };

    /// <summary>
    /// Any int is accepted and clamped. For example, -3 gives Fast, 1 gives Balanced and 7 gives
    /// Thorough.
    /// </summary>
    public static AnalysisMode FromKiAnalyseProfil(int profilValue) => profilValue switch
    {
        <= 0 => AnalysisMode.Fast,
        >= 2 => AnalysisMode.Thorough,
        _ => AnalysisMode.Balanced,
    };
}
