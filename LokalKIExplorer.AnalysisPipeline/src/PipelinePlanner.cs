/*
 * Plans an analysis run without executing it. Plan resolves the mode's config, analyzes the query,
 * caps retrieval runs and generative calls by that config, takes a pre-run escalation decision and
 * lists step names in order. DeterministicContextSummarizer puts the critical tokens it finds
 * ahead of a shortened copy of the text, within maxChars.
 */
namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>Resource-aware plan derived from the selected analysis mode.</summary>
public sealed record PipelinePlan(
    AnalysisModeConfig Config,
    RequestAnalysis Request,
    EscalationDecision PreEscalation,
    int PlannedRetrievalRuns,
    int PlannedGenerativeCalls,
    IReadOnlyList<string> EnabledSteps);

/// <summary>
/// Builds pipeline plans from a query and an analysis mode without executing them.
/// </summary>
public static class PipelinePlanner
{
    public static PipelinePlan Plan(
        string query,
        AnalysisMode mode,
        EvidenceSignals? priorEvidence = null)
    {
        var config = AnalysisModeConfig.For(mode);
        var request = QueryDecomposition.Analyze(query, config);
        // One retrieval run per sub-question, at least one and at most MaxRetrievalRuns: 4
        // sub-questions with a limit of 3 gives 3, and none gives 1.
        var retrievalRuns = Math.Min(config.MaxRetrievalRuns, Math.Max(1, request.SubQuestions.Count));
        if (!config.EnableQueryDecomposition)
            retrievalRuns = 1;

        var generativeCalls = 1; // answer
        if (config.EnableEvidenceAssessment)
            generativeCalls++;
        if (config.EnableFinalAnswerCheck)
            generativeCalls++;

        // With both optional checks enabled the count is 3, and a MaxGenerativeCalls of 2 lowers
        // it to 2.
        generativeCalls = Math.Min(config.MaxGenerativeCalls, generativeCalls);

        // No model has run yet, so there are no bench reasons at planning time.
        var escalation = EscalationEvaluator.Evaluate(
            config,
            request.Complexity,
            priorEvidence,
            benchReasons: null);

        var steps = new List<string> { "analyze_request", "retrieve", "answer" };
        if (config.EnableQueryDecomposition && request.SubQuestions.Count > 1)
            steps.Insert(1, "decompose");
        if (config.EnableEvidenceAssessment)
            steps.Insert(steps.IndexOf("answer"), "evidence");
        if (config.EnableFinalAnswerCheck)
            steps.Add("final_check");
        if (escalation.Escalated)
            steps.Add("escalate:" + string.Join("+", escalation.ReasonCodes));

        return new PipelinePlan(
            config,
            request,
            escalation,
            retrievalRuns,
            generativeCalls,
            steps);
    }
}

/// <summary>
/// Conservative, deterministic summarizer that lists the critical tokens found in the
/// original text in front of the text, cut to the given length.
/// </summary>
public sealed class DeterministicContextSummarizer : IContextSummarizer
{
    public Task<string> SummarizeAsync(
        string text,
        IReadOnlyList<string> criticalTokens,
        int maxChars,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var source = text ?? string.Empty;
        if (maxChars <= 0)
            return Task.FromResult(string.Empty);

        var critical = new List<string>();
        if (criticalTokens is not null)
        {
            foreach (var token in criticalTokens)
            {
                if (string.IsNullOrWhiteSpace(token))
                    continue;
                // Tokens are kept only if the text contains them, ignoring case, and duplicates
                // differing only in case keep the first spelling.
                if (source.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    !critical.Contains(token, StringComparer.OrdinalIgnoreCase))
                    critical.Add(token);
            }
        }

        var prefix = critical.Count == 0
            ? string.Empty
            : "Kritisch: " + string.Join("; ", critical) + " | ";

        var remaining = Math.Max(0, maxChars - prefix.Length);
        // With maxChars 50 and a 20-character prefix, 30 remain, so a 40-character text becomes
        // its first 29 characters plus the ellipsis.
        var body = source.Length <= remaining
            ? source
            : source[..Math.Max(0, remaining - 1)] + "…";

        var result = prefix + body;
        // A prefix longer than maxChars is itself cut here.
        if (result.Length > maxChars)
            result = result[..maxChars];

        return Task.FromResult(result);
    }
}
