/*
 * Defines three analysis modes, Fast, Balanced and Thorough, fixed at 0 to 2.
 */
namespace LokalKIExplorer.AnalysisPipeline;

public enum AnalysisMode
{
    Fast = 0,
    Balanced = 1,
    Thorough = 2,
}
