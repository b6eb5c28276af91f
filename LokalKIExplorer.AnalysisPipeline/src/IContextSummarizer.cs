namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>Komprimiert Text auf eine Höchstlänge unter Berücksichtigung kritischer Tokens.</summary>
public interface IContextSummarizer
{
    /// <summary>
    /// criticalTokens are tokens the summary should keep; maxChars is the length limit; null means
    /// no summary.
    /// </summary>
    Task<string?> SummarizeAsync(
        string text,
        IReadOnlyList<string> criticalTokens,
        int maxChars,
        CancellationToken cancellationToken = default);
}
