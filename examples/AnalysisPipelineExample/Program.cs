// Example: plans a question (Balanced, automatic routing) and audits an answer against a document.
// dotnet run --project examples/AnalysisPipelineExample -- "<Frage>" <Dokumentdatei> <Antwortdatei> [H0-H4]
using LokalKIExplorer.AnalysisPipeline;

// Three arguments are required. Exit code 2 means wrong usage and 1 means a missing file.
if (args.Length < 3)
{
    Console.Error.WriteLine("Aufruf: \"<Frage>\" <Dokumentdatei> <Antwortdatei> [H0-H4]");
    return 2;
}
// Only the document and answer paths, arguments 1 and 2, are checked.
foreach (var file in args[1..3])
{
    if (!File.Exists(file))
    {
        Console.Error.WriteLine($"Datei nicht gefunden: {file}");
        return 1;
    }
}

// The plan is only printed through its diagnostics; nothing from it reaches the audit below.
var plan = DocumentAnalysisOrchestrator.Plan(
    new DocumentAnalysisOrchestrationRequest(args[0], AnalysisMode.Balanced, "", false, true, false));
Console.WriteLine("Plan: " + string.Join(", ", plan.Diagnostics));

// The parse ignores case; an unknown variant name throws.
var variant = args.Length > 3 ? Enum.Parse<HierarchyVariant>(args[3], true) : HierarchyVariant.H4;
// RunAsync takes the answer first and the document second, so argument 2 comes before argument 1
// here.
var result = await ClaimAuditPipeline.RunAsync(
    File.ReadAllText(args[2]), File.ReadAllText(args[1]), new ClaimAuditOptions { Variant = variant });
Console.WriteLine($"Antwort nach Claim-Audit ({variant}):");
Console.WriteLine(result.FinalizedResponse);
// Zip pairs claims and decisions by position.
foreach (var (claim, decision) in result.Claims.Zip(result.Decisions))
    Console.WriteLine($"{claim.Id} {decision.Verdict} ({decision.Reason}): {claim.Text}");
return 0;
