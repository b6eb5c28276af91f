/*
 * Covers the planning side of the analysis pipeline. This includes mode configuration, rule-based
 * complexity scoring, query decomposition into sub-questions, the ordered pipeline plan,
 * escalation reasons, the evidence gate, orchestrator model routing and the profile recommendation
 * hint. Most tests use two queries. The complex one carries comparison, cause, contradiction and
 * two question marks. The two-part one joins two questions with "und" and has no question mark.
 */
using LokalKIExplorer.AnalysisPipeline;

namespace LokalKIExplorer.Tests;

public class PlanningTests
{
    private const string ComplexQuery = "Vergleiche Angebot A und B: Warum ist B teurer? Welche Widersprüche gibt es?";
    private const string TwoPartQuery = "Was kostet das Rohr und wie lange dauert die Lieferung";

    [Fact]
    public void ModeConfig_MapsStoredNumbersAndSetsLimitsPerMode()
    {
        // Stored numbers outside the known range are expected to clamp to the nearest mode.
        Assert.Equal(AnalysisMode.Fast, AnalysisModeConfig.FromKiAnalyseProfil(-3));
        Assert.Equal(AnalysisMode.Balanced, AnalysisModeConfig.FromKiAnalyseProfil(1));
        Assert.Equal(AnalysisMode.Thorough, AnalysisModeConfig.FromKiAnalyseProfil(7));

        var thorough = AnalysisModeConfig.For(AnalysisMode.Thorough);
        Assert.True(thorough.AllowEscalation);
        Assert.Equal("qwen3.5:4b", thorough.EscalationModel);
        Assert.Equal(5, thorough.MaxSubQuestions);
        Assert.False(AnalysisModeConfig.For(AnalysisMode.Fast).EnableQueryDecomposition);
        // An undefined enum value falls back to the Balanced configuration.
        Assert.Equal(AnalysisMode.Balanced, AnalysisModeConfig.For((AnalysisMode)42).Mode);
    }

    [Fact]
    public void Complexity_ScoresSignalsIntoALevel()
    {
        var complex = ComplexityScorer.Analyze(ComplexQuery);

        // Four signals fire here, and the test expects them to add up to a score of 8, which ranks
        // the query as complex.
        Assert.Equal(8, complex.RuleScore);
        Assert.Equal(RuleComplexity.Complex, complex.RuleComplexity);
        Assert.Equal(["multiple_sub_questions", "comparison_or_evaluation", "cause_effect", "contradiction_check"], complex.DetectedSignals);
        Assert.Equal(2, complex.QuestionMarkCount);
        Assert.Equal(RuleComplexity.Simple, ComplexityScorer.Analyze("Wie hoch ist die Summe?").RuleComplexity);
        // "unterschiedlich" alone is not meant to count as a comparison.
        Assert.Empty(ComplexityScorer.Analyze("Welche der folgenden Positionen sind unterschiedlich?").DetectedSignals);
    }

    [Fact]
    public void Complexity_CountsNamedSourcesOnlyWithACapitalisedName()
    {
        // Named sources count only with a capitalised name, so generic words such as Dokument or
        // Datei do not.
        Assert.Contains("multiple_named_sources",
            ComplexityScorer.Analyze("Was steht im Projekt Alpha und in der datei Angebot-7?").DetectedSignals);
        Assert.DoesNotContain("multiple_named_sources",
            ComplexityScorer.Analyze("Was steht im Dokument über die Datei dazu?").DetectedSignals);
    }

    [Fact]
    public void RequestAnalysis_SplitsClausesIntoSubQuestions()
    {
        var request = QueryDecomposition.Analyze(TwoPartQuery, AnalysisModeConfig.For(AnalysisMode.Balanced));

        Assert.Equal("multi_question", request.TaskType);
        // Each clause becomes its own sub-question with a question mark added; the second keeps
        // its lower-case start.
        Assert.Equal(["Was kostet das Rohr?", "wie lange dauert die Lieferung?"], request.SubQuestions);
        Assert.Equal("normal", request.RequestedDetail);
    }

    [Fact]
    public void SubQuestions_AreCleanedDeduplicatedCappedAndMeasured()
    {
        // The expected cleanup drops the clause with a hanging "und", the case- and
        // punctuation-insensitive duplicate and the blank entry. A cap of 2 then removes "Wann?".
        Assert.Equal(["Was kostet X?", "Wer liefert?"],
            QueryDecomposition.LimitSubQuestions(["A und", "Was kostet X?", "was kostet x", " ", "Wer liefert?", "Wann?"], 2));
        Assert.True(QueryDecomposition.HasHangingConjunction("Preis und?"));
        Assert.False(QueryDecomposition.HasHangingConjunction("Preis und Menge?"));
        Assert.False(QueryDecomposition.IsMeaningfulSubQuestion(", ?"));
        Assert.True(QueryDecomposition.IsMeaningfulSubQuestion("Wer?"));
        // Of the three sub-questions, two differ only by a question mark, giving the expected
        // overlap of one third. Coverage of the query by one sub-question is expected at 0.75.
        Assert.Equal(1 / 3.0, QueryDecomposition.ComputeOverlapRate(["Preis des Rohrs", "Preis des Rohrs?", "Lieferzeit"]), 6);
        Assert.Equal(0.75, QueryDecomposition.ComputeCoverage("Preis und Lieferzeit des Rohrs", ["Preis des Rohrs"]), 6);
    }

    [Fact]
    public void PipelinePlan_OrdersStepsAndEscalatesBeforeAnswering()
    {
        var plan = PipelinePlanner.Plan(ComplexQuery, AnalysisMode.Thorough);

        // The escalation step comes last and joins its reason codes with "+".
        Assert.Equal(["analyze_request", "decompose", "retrieve", "evidence", "answer", "final_check",
            "escalate:rule_score_complex+multiple_sub_questions+conflicting_evidence"], plan.EnabledSteps);
        Assert.Equal(2, plan.PlannedRetrievalRuns);
        Assert.Equal(3, plan.PlannedGenerativeCalls);
        Assert.Equal("qwen3.5:4b", plan.PreEscalation.ToModel);

        // The fast mode is expected to skip decomposition, evidence and the final check, retrieve
        // once and never escalate.
        var fast = PipelinePlanner.Plan(ComplexQuery, AnalysisMode.Fast);
        Assert.Equal(["analyze_request", "retrieve", "answer"], fast.EnabledSteps);
        Assert.Equal(1, fast.PlannedRetrievalRuns);
        Assert.False(fast.PreEscalation.Escalated);
    }

    [Fact]
    public void Escalation_CollectsReasonsOnlyWhereTheModeAllowsIt()
    {
        var medium = new ComplexityAnalysis(3, RuleComplexity.Medium, [], 1, 8, 1);
        var spreadWeak = new EvidenceSignals(true, 0.4, false, 4, false, []);

        // The extra reason codes are trimmed and come after the codes taken from the evidence
        // signals.
        var decision = EscalationEvaluator.Evaluate(AnalysisModeConfig.For(AnalysisMode.Thorough), medium, spreadWeak,
            [" weak_evidence ", "llm_disagreement"]);

        Assert.True(decision.Escalated);
        Assert.Equal(("granite4.1:3b", "qwen3.5:4b"), (decision.FromModel, decision.ToModel));
        Assert.Equal(["weak_evidence", "distributed_evidence", "llm_disagreement"], decision.ReasonCodes);

        var simple = medium with { RuleComplexity = RuleComplexity.Simple };
        // With simple complexity only the first reason remains, and without evidence signals there
        // is no escalation. Balanced mode never escalates here.
        Assert.Equal(["weak_evidence"], EscalationEvaluator.Evaluate(AnalysisModeConfig.For(AnalysisMode.Thorough), simple, spreadWeak).ReasonCodes);
        Assert.False(EscalationEvaluator.Evaluate(AnalysisModeConfig.For(AnalysisMode.Thorough), simple).Escalated);
        Assert.False(EscalationEvaluator.Evaluate(AnalysisModeConfig.For(AnalysisMode.Balanced), medium, spreadWeak).Escalated);
    }

    [Fact]
    public void EvidenceGate_LowersConfidenceOnDivergingNumbers()
    {
        // The chunks are given out of score order; the first has two numbers where the second has
        // one differing price.
        EvidenceChunk[] chunks = [new("b", "Preis 15 EUR, 20 Stück", 0.5), new("a", "Preis 12 EUR", 0.9)];

        var assessment = EvidenceGate.Assess("Was kostet es?", chunks, AnalysisModeConfig.For(AnalysisMode.Thorough), 10);

        Assert.True(assessment.Answerable);
        Assert.Equal(["a", "b"], assessment.SupportingChunkIds);
        Assert.Equal(["numeric_divergence_possible"], assessment.Contradictions);
        // The diverging numbers are expected to lower confidence to 0.65 and give the reason for
        // escalation.
        Assert.Equal(0.65, assessment.Confidence, 6);
        Assert.Equal("conflicting_evidence", assessment.EscalationReason);

        // A single chunk scored 0.1 is expected to leave the question unanswerable.
        var none = EvidenceGate.Assess("Was kostet es?", [new("c", "Preis", 0.1)], AnalysisModeConfig.For(AnalysisMode.Balanced), 4);
        Assert.False(none.Answerable);
        Assert.Equal(["no_relevant_chunks"], none.MissingInformation);
    }

    [Fact]
    public void Orchestrator_PlansModelRoutingAndDiagnostics()
    {
        // The request fields are query, mode, requested model, manual flag, auto-routing flag and
        // the comprehensive summary flag, as the diagnostics echo them. Auto-routing replaces the
        // requested model, and Balanced gives no escalation model.
        var plan = DocumentAnalysisOrchestrator.Plan(new(TwoPartQuery, AnalysisMode.Balanced, "llama3.2:3b", false, true, true));

        Assert.Equal("granite4.1:3b", plan.SelectedPrimaryModel);
        Assert.Null(plan.EscalationModel);
        Assert.True(plan.DecompositionEnabled);
        Assert.Equal(["mode=Balanced", "manualModel=False", "autoRouting=True", "requestedModel=llama3.2:3b",
            "selectedPrimary=granite4.1:3b", "complexity=2", "taskType=multi_question", "subQuestions=2",
            "plannedRetrieval=2", "decompositionActive=True", "comprehensiveSummary=true"], plan.Diagnostics);
    }

    [Fact]
    public void Routing_ManualChoiceWinsAndEscalationAndDecompositionNeedRouting()
    {
        // A manual choice is trimmed and kept as primary, while Thorough still names an escalation
        // model.
        var manual = DocumentAnalysisOrchestrator.Plan(new(ComplexQuery, AnalysisMode.Thorough, " llama3.2:3b ", true, true, false));
        Assert.Equal("llama3.2:3b", manual.SelectedPrimaryModel);
        Assert.Equal("qwen3.5:4b", manual.EscalationModel);
        Assert.Contains("escalationModel=qwen3.5:4b", manual.Diagnostics);

        // Without routing, the requested model stays and both escalation and decomposition are
        // off.
        var noRouting = DocumentAnalysisOrchestrator.Plan(new(ComplexQuery, AnalysisMode.Thorough, "llama3.2:3b", false, false, false));
        Assert.Equal("llama3.2:3b", noRouting.SelectedPrimaryModel);
        Assert.Null(noRouting.EscalationModel);
        Assert.False(noRouting.DecompositionEnabled);

        // An empty request resolves to the mode's primary model; a single simple question is not
        // decomposed.
        var single = DocumentAnalysisOrchestrator.Plan(new("Wie hoch ist die Summe?", AnalysisMode.Thorough, "", false, true, false));
        Assert.Equal("granite4.1:3b", single.RequestedModel);
        Assert.False(single.DecompositionEnabled);
    }

    [Fact]
    public void ProfileHint_PassesItsGatesInOrder()
    {
        // The gates are tested in order: fewer than 20 samples, then finalizer timeouts, then a
        // missing value, then the comparison of the first two values. The first check wins even
        // when a later one would also apply.
        Assert.StartsWith("Unsicher: n<20", DocumentAnalysisOrchestrator.BuildProfileRecommendationHint(0.5, 0.9, 10, 3));
        Assert.StartsWith("Unsicher: Finalizer-Timeouts", DocumentAnalysisOrchestrator.BuildProfileRecommendationHint(0.5, 0.9, 20, 1));
        Assert.StartsWith("Unsicher: fehlende", DocumentAnalysisOrchestrator.BuildProfileRecommendationHint(null, 0.9, 20, 0));
        Assert.StartsWith("Vorschlag (unsicher): Ausgewogen darf", DocumentAnalysisOrchestrator.BuildProfileRecommendationHint(0.70, 0.75, 20, 0));
        Assert.StartsWith("Vorschlag (unsicher): Pipeline-Varianten nicht", DocumentAnalysisOrchestrator.BuildProfileRecommendationHint(0.75, 0.70, 20, 0));
        Assert.StartsWith("Vorschlag (unsicher): Kein klarer", DocumentAnalysisOrchestrator.BuildProfileRecommendationHint(0.72, 0.70, 20, 0));
    }
}
