using System.Linq;

namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>
/// Model context prepared for the downstream model call, together with the hierarchy plan it was built from.
/// </summary>
public sealed class DocumentAnalysisPreparedModelContext
{
    /// <summary>
    /// Null when no hierarchy plan was built for this pass; check this before reading plan details.
    /// </summary>
    public HierarchicalContextPlan? Plan { get; init; }

    public bool PreAnswerApplied { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null, so callers never need a null check.
    /// </summary>
    public string ModelContext { get; init; } = "";

    public string OriginalContext { get; init; } = "";

    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();
}
