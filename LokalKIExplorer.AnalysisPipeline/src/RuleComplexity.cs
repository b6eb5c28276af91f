/*
 * Three rule-complexity levels, Simple, Medium and Complex, valued 0 to 2.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public enum RuleComplexity
{
    Simple,
    Medium,
    Complex,
}
