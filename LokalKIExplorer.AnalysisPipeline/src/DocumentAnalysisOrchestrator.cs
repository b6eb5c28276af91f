/*
 * Builds a routing plan for one analysis request. It resolves the requested and primary model from
 * the mode's configuration and the two routing flags, and picks an escalation model only under
 * automatic routing. It then asks PipelinePlanner for a pipeline plan and bundles everything with
 * key=value diagnostic strings. A second method turns aggregate quality scores, sample size and
 * timeout count into a fixed advisory text. Both methods are pure and keep no shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>
/// SubQuestions and ReasonCodes come straight from the planned pipeline's request, so they are
/// filled in even when DecompositionEnabled is false.
/// </summary>
public sealed record DocumentAnalysisOrchestrationPlan(
    AnalysisMode Mode,
    PipelinePlan Pipeline,
    string RequestedModel,
    string SelectedPrimaryModel,
    string? EscalationModel,
    bool ManualModelSelection,
    bool AutomaticPipelineRoutingActive,
    bool DecompositionEnabled,
    IReadOnlyList<string> SubQuestions,
    IReadOnlyList<string> ReasonCodes,
    IReadOnlyList<string> Diagnostics);

/// <summary>Plans model selection and pipeline routing.</summary>
public static class DocumentAnalysisOrchestrator
{
    public static DocumentAnalysisOrchestrationPlan Plan(DocumentAnalysisOrchestrationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null query becomes an empty string, so the planner and diagnostics never receive null.
        var query = request.Query ?? "";
        var mode = request.Mode;
        var modeConfig = AnalysisModeConfig.For(mode);
        // A blank or whitespace-only requested model falls back to the mode's primary model; any
        // other value is trimmed.
        var requested = string.IsNullOrWhiteSpace(request.RequestedModel)
            ? modeConfig.PrimaryModel
            : request.RequestedModel.Trim();

        // Manual selection wins outright. Without it, automatic routing replaces the request with
        // the mode's primary model, for example manual=false, auto=true and requested "x" gives
        // the configured primary. With neither flag, the requested value (or its fallback) is
        // used.
        var selectedPrimary = request.ManualModelSelection
            ? requested
            : request.EnableAutomaticPipelineRouting
                ? modeConfig.PrimaryModel
                : requested;

        // Escalation needs both routing enabled and the mode allowing it; otherwise it stays null,
        // which also keeps escalationModel out of the diagnostics.
        var escalation = request.EnableAutomaticPipelineRouting && modeConfig.AllowEscalation
            ? modeConfig.EscalationModel
            : null;

        var pipeline = PipelinePlanner.Plan(query, mode, null);

        // Decomposition counts as active only with two or more sub-questions, since a single
        // sub-question leaves nothing to split.
        var decompositionActive = request.EnableAutomaticPipelineRouting
            && modeConfig.EnableQueryDecomposition
            && pipeline.Request.SubQuestions.Count > 1;

        var diagnostics = new List<string>
        {
            $"mode={mode}",
            $"manualModel={request.ManualModelSelection}",
            $"autoRouting={request.EnableAutomaticPipelineRouting}",
            "requestedModel=" + requested,
            "selectedPrimary=" + selectedPrimary,
            $"complexity={pipeline.Request.Complexity.RuleScore}",
            $"taskType=" + pipeline.Request.TaskType,
            $"subQuestions={pipeline.Request.SubQuestions.Count}",
            $"plannedRetrieval={pipeline.PlannedRetrievalRuns}",
            $"decompositionActive={decompositionActive}"
        };

        if (!string.IsNullOrWhiteSpace(escalation))
            diagnostics.Add("escalationModel=" + escalation);

        if (request.ComprehensiveSummary)
            diagnostics.Add("comprehensiveSummary=true");

        return new DocumentAnalysisOrchestrationPlan(
            mode,
            pipeline,
            requested,
            selectedPrimary,
            escalation,
            request.ManualModelSelection,
            request.EnableAutomaticPipelineRouting,
            decompositionActive,
            pipeline.Request.SubQuestions,
            pipeline.Request.Complexity.DetectedSignals,
            diagnostics);
    }

    /// <summary>
    /// Produces a non-authoritative hint for profile semantics (A0 vs A2) from Blindset-style aggregates.
    /// This does not change user-facing mode labels or defaults by itself.
    /// </summary>
    public static string BuildProfileRecommendationHint(
        double? a0ProductCore,
        double? a2ProductCore,
        int n,
        int finalizerTimeouts)
    {
        // The checks run in a fixed order: fewer than 20 samples, any finalizer timeout, then a
        // missing score. Each returns an uncertain hint before the score delta is ever computed.
        if (n < 20)
            return "Unsicher: n<20 — keine feste Profilzuordnung; Gate offen.";

        if (finalizerTimeouts > 0)
            return "Unsicher: Finalizer-Timeouts vorhanden — zuerst Stabilität, dann Profilzuordnung.";

        if (!a0ProductCore.HasValue || !a2ProductCore.HasValue)
            return "Unsicher: fehlende Variantenmetriken — Codex entscheidet nach Phase-5-Review.";

        // Both thresholds are inclusive at 0.05. For example, a0=0.70 and a2=0.76 give a delta of
        // 0.06, which selects the decomposition suggestion, while a2=0.72 gives 0.02 and falls
        // through to the neutral text.
        var delta = a2ProductCore.Value - a0ProductCore.Value;
        if (delta >= 0.05)
            return "Vorschlag (unsicher): Ausgewogen darf Decomposition (A2+) nutzen; Schnell bleibt A0-ähnlich. Gate: Blindset + Codex.";

        if (delta <= -0.05)
            return "Vorschlag (unsicher): Pipeline-Varianten nicht aktivieren — A0/Baseline vorerst beibehalten. Gate: Ursache der Regression.";

        return "Vorschlag (unsicher): Kein klarer Qualitätsvorteil — Schnell=A0, Ausgewogen=A0+Diagnostik, Gründlich erst nach Eskalationsnachweis. Gate: Codex.";
    }
}
