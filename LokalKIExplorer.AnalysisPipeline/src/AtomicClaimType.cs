/*
 * Lists nine kinds of atomic claim, with General as the default value.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public enum AtomicClaimType
{
    General,
    Number,
    Amount,
    Date,
    Name,
    Identifier,
    Measure,
    Negation,
    Material,
}
