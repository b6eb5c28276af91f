/*
 * Names five hierarchy variants, H0 through H4, with H0 as the default.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public enum HierarchyVariant
{
    H0,
    H1,
    H2,
    H3,
    H4,
}
