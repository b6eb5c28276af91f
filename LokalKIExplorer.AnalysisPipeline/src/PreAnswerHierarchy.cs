/*
 * Holds a text segment record with source location, OCR and critical-token metadata, and a static
 * factory for pre-answer hierarchy options. The enabled factories use a 6000-character context
 * limit and a plan budget that falls back to the default when none or a non-positive one is given.
 * The bench variant picks a summarizer from a string, then delegates to CreateEnabled.
 */
using System.Text.Json;

namespace LokalKIExplorer.AnalysisPipeline;

public sealed record TextSegment(
    string Id,
    string Text,
    IReadOnlyList<string> SourceUnitIds,
    int? Page,
    string? SectionId,
    string? TableId,
    int? Row,
    bool IsOcr,
    double? OcrConfidence,
    bool ContainsCriticalTokens,
    IReadOnlyList<string> CriticalTokens,
    IReadOnlyList<string> Diagnostics);

public static class PreAnswerHierarchyDefaults
{
    public const int DefaultMaxContextChars = 6000;

    /// <summary>Max. Zeitbudget (~10 s) bis vor Inferenzstart.</summary>
    public static readonly TimeSpan DefaultPlanBudget = TimeSpan.FromSeconds(10);

    public const string SummarizerDeterministic = "deterministic";
    public const string SummarizerOllama = "ollama";

    public static PreAnswerHierarchyOptions CreateDisabled() => new()
    {
        Enabled = false,
        MaxContextChars = DefaultMaxContextChars,
        PlanBudget = DefaultPlanBudget
    };

    public static PreAnswerHierarchyOptions CreateEnabled(bool ocrDocument = false,
        IContextSummarizer? summarizer = null, TimeSpan? planBudget = null)
        => new()
        {
            Enabled = true,
            MaxContextChars = DefaultMaxContextChars,
            PlanBudget = planBudget.HasValue && planBudget.Value > TimeSpan.Zero ? planBudget.Value : DefaultPlanBudget,
            OcrDocument = ocrDocument,
            Summarizer = summarizer ?? new DeterministicContextSummarizer()
        };

    /// <summary>Bench/CLI: Zusammenfassungen per Ollama-Chat-Modell statt Inferenzmodell.</summary>
    public static PreAnswerHierarchyOptions CreateEnabledForBench(bool ocrDocument,
        string summarizerKind, Uri? ollamaEndpoint, string? summarizerModel, TimeSpan? planBudget = null)
    {
        // A null kind means deterministic; trimming and lowercasing make " Ollama " select Ollama,
        // while any unknown value ends up deterministic.
        var kind = (summarizerKind ?? SummarizerDeterministic).Trim().ToLowerInvariant();
        IContextSummarizer summarizer;
        if (kind == SummarizerOllama)
        {
            // Only the Ollama path needs an endpoint, and a missing one throws before any options
            // are built.
            if (ollamaEndpoint is null)
                throw new ArgumentException("Ollama-Summarizer benötigt einen Endpunkt (--ollama).");
            // A blank or whitespace model name gets a built-in default model.
            summarizer = new OllamaContextSummarizer(ollamaEndpoint,
                string.IsNullOrWhiteSpace(summarizerModel) ? "granite4.1:3b" : summarizerModel);
        }
        else
        {
            summarizer = new DeterministicContextSummarizer();
        }

        return CreateEnabled(ocrDocument, summarizer, planBudget);
    }
}
