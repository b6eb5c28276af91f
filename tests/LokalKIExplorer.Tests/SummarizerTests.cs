/*
 * Tests the context summarizers and the factory defaults that choose them. The deterministic
 * summarizer lists the critical tokens found in the text, then truncates to the limit. The
 * factories set the summarizer and the plan budget. The Ollama summarizer returns text from the
 * chat model, or null when no server answers or it returns an error status.
 */
using LokalKIExplorer.AnalysisPipeline;

namespace LokalKIExplorer.Tests;

public class SummarizerTests
{
    private const string Text = "Die Summe beträgt 1.234,56 EUR laut Rechnung R-2024-17 vom 05.03.2024.";

    [Fact]
    public async Task DeterministicSummary_ListsPresentCriticalTokensAndKeepsTheLimit()
    {
        var summary = await new DeterministicContextSummarizer()
            .SummarizeAsync(Text, ["1.234,56 eur", "R-2024-17", "fehlt"], 50);

        // "fehlt" is absent from Text, so it is dropped, while "1.234,56 eur" still matches "EUR".
        // The prefix takes 36 characters and "Die Summe bet" 13 more, so with "…" the result is
        // exactly 50 characters.
        Assert.Equal("Kritisch: 1.234,56 eur; R-2024-17 | Die Summe bet…", summary);
    }

    [Fact]
    public void PreAnswerOptions_SetSummarizerAndBudgetPerFactory()
    {
        var disabled = PreAnswerHierarchyDefaults.CreateDisabled();
        Assert.False(disabled.Enabled);
        Assert.Null(disabled.Summarizer);

        // A negative plan budget falls back to DefaultPlanBudget.
        var enabled = PreAnswerHierarchyDefaults.CreateEnabled(ocrDocument: true, planBudget: TimeSpan.FromSeconds(-1));
        Assert.True(enabled.Enabled && enabled.OcrDocument);
        Assert.IsType<DeterministicContextSummarizer>(enabled.Summarizer);
        Assert.Equal(PreAnswerHierarchyDefaults.DefaultPlanBudget, enabled.PlanBudget);

        var bench = PreAnswerHierarchyDefaults.CreateEnabledForBench(false, "unbekannt", null, null);
        Assert.IsType<DeterministicContextSummarizer>(bench.Summarizer);
        // An unknown backend name yields the deterministic summarizer, but " Ollama " with a null
        // endpoint and model must throw.
        Assert.Throws<ArgumentException>(() => PreAnswerHierarchyDefaults.CreateEnabledForBench(false, " Ollama ", null, null));
    }

    [Fact]
    public async Task OllamaSummary_ComesFromTheChatModelWithinTheLimit()
    {
        using var ollama = new OllamaStandIn(OllamaStandIn.FreePort(), "llama3.2:3b");
        var options = PreAnswerHierarchyDefaults.CreateEnabledForBench(false, "ollama", ollama.Endpoint, "llama3.2:3b");

        var summary = await options.Summarizer!.SummarizeAsync(Text, ["R-2024-17"], 30);

        // The expected result is the first 30 characters of Text, matching the limit passed.
        Assert.Equal(Text[..30], summary);
    }

    [Fact]
    public async Task OllamaSummary_IsNullWithoutAServerOrOnAnErrorStatus()
    {
        var nothingListening = new Uri($"http://127.0.0.1:{OllamaStandIn.FreePort()}/");
        // The port is free, so the connection fails and the call returns null rather than
        // throwing.
        Assert.Null(await new OllamaContextSummarizer(nothingListening, "llama3.2:3b").SummarizeAsync(Text, [], 100));

        using var ollama = new OllamaStandIn(OllamaStandIn.FreePort());
        var wrongPath = new Uri(ollama.Endpoint, "kein-ollama/");
        // A path the server does not serve produces an error status, which must also give null.
        Assert.Null(await new OllamaContextSummarizer(wrongPath, "llama3.2:3b").SummarizeAsync(Text, [], 100));
    }
}
