/*
 * Carries a query with its mode, model-selection and routing options as one immutable value.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public sealed record DocumentAnalysisOrchestrationRequest(
    string Query,
    AnalysisMode Mode,
    string RequestedModel,
    bool ManualModelSelection,
    bool EnableAutomaticPipelineRouting,
    bool ComprehensiveSummary);
