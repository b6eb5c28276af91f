/*
 * Immutable records describe an analyzed document: section cards hold summaries plus segment and
 * source-unit references, critical tokens are bound to source units, and the document card adds
 * entities, table overviews, uncertainties and diagnostics.
 */
namespace LokalKIExplorer.AnalysisPipeline;
public sealed record SectionCard(
 string SectionId,string Title,string Summary,IReadOnlyList<string> SegmentIds,IReadOnlyList<string> SourceUnitIds,
 IReadOnlyList<string> CriticalTokens,IReadOnlyList<string> TableRowBindings,IReadOnlyList<string> Uncertainties,IReadOnlyList<string> Diagnostics);
public sealed record CriticalTokenSourceBinding(string Token,IReadOnlyList<string> SourceUnitIds);
/// <summary>
/// Besides the bindings, this set carries a completeness flag, a presentation entity limit and the
/// number of truncated presentation entities.
/// </summary>
public sealed record CriticalTokenBindingSet(
 IReadOnlyList<CriticalTokenSourceBinding> Bindings,bool BindingsComplete,int PresentationEntityLimit,int TruncatedPresentationEntities,IReadOnlyList<string> Diagnostics);
public sealed record DocumentCard(string Summary,IReadOnlyList<SectionCard> Sections,IReadOnlyList<string> Entities,CriticalTokenBindingSet CriticalTokenBindings,
 IReadOnlyList<string> TableOverviews,IReadOnlyList<string> Uncertainties,IReadOnlyList<string> Diagnostics,bool LayoutMetadataKnown);
