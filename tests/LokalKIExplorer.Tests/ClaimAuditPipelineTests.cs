/*
 * Exercises the claim audit pipeline on one small document and a three-line answer. In that
 * answer, the first line's amount contradicts the document, the second line's date matches it in a
 * different spelling, and the third line names an invoice number the document lacks. The tests
 * compare how the hierarchy variants annotate or repair that answer. The nested Checker plays a
 * caller's semantic checker: it records which claim ids it was asked about and can block until
 * cancelled. This drives the H3 semantic step and the audit budget timeout.
 */
using LokalKIExplorer.AnalysisPipeline;

namespace LokalKIExplorer.Tests;

public class ClaimAuditPipelineTests
{
    /// <summary>
    /// Has one heading line, so H2 builds exactly one section from it.
    /// </summary>
    private const string Document = "# Angebot Firma Müller\nDer Gesamtbetrag für Firma Müller beträgt 1.234,56 EUR.\nLieferung am 05.03.2024.\nStahlrohre werden geliefert.";
    private const string Contradicted = "Die Firma Müller zahlt 1.500,00 EUR.";
    /// <summary>
    /// The expected verdict order is Contradicted, Supported, NotEnoughEvidence, one per line in
    /// this order.
    /// </summary>
    private const string Answer = Contradicted + "\nDie Lieferung erfolgte am 5.3.24.\nDie Rechnungsnummer lautet RE-9999.";
    private const string General = "Stahlrohre werden mit Zink beschichtet.";

    /// <summary>A caller's semantic checker: it answers with a fixed verdict, or none, once the wait is over.</summary>
    private sealed class Checker(EvidenceVerdict? verdict, bool waitForCancellation = false) : ISemanticClaimChecker
    {
        /// <summary>
        /// Claim ids in the order the pipeline asked for them.
        /// </summary>
        public List<string> Asked { get; } = [];

        public async Task<ClaimAuditDecision?> CheckAsync(AtomicClaim claim, IReadOnlyList<SourceUnit> evidenceUnits,
            CancellationToken cancellationToken = default)
        {
            Asked.Add(claim.Id);
            if (waitForCancellation)
                await Task.Delay(Timeout.Infinite, cancellationToken).ContinueWith(_ => { });
            // A null verdict yields no decision, leaving the deterministic one in place.
            return verdict is { } v ? new ClaimAuditDecision(claim.Id, v, "semantic", true, [], []) : null;
        }
    }

    [Fact]
    public async Task H4_RemovesContradictedLinesAndMarksUnsupportedOnes()
    {
        // Expects the contradicted line to be dropped, the unsupported one suffixed and the
        // supported date left as is, all under a header counting one removed and one restricted
        // line.
        var result = await ClaimAuditPipeline.RunAsync(Answer, Document, new ClaimAuditOptions { Variant = HierarchyVariant.H4 });

        Assert.Equal("[Hinweis] Claim-Audit-Reparatur: 1 entfernt, 1 eingeschränkt.\nDie Lieferung erfolgte am 5.3.24.\nDie Rechnungsnummer lautet RE-9999. (nicht im Dokument belegt)",
            result.FinalizedResponse);
        Assert.Equal([EvidenceVerdict.Contradicted, EvidenceVerdict.Supported, EvidenceVerdict.NotEnoughEvidence], result.Decisions.Select(d => d.Verdict));
        Assert.True(result.RepairAttempted);
        Assert.Equal(Answer, result.OriginalResponse);
    }

    [Fact]
    public void H4_TurnsAnAnswerLeftEmptyIntoTheNoAnswerSentence()
    {
        // Removing the only, contradicted line would leave nothing, so the expected result is the
        // fixed no-answer sentence.
        var result = ClaimAuditPipeline.Run(Contradicted, Document, new ClaimAuditOptions { Variant = HierarchyVariant.H4 });

        Assert.Equal("Nicht im Dokument belegt bzw. widersprochen. (nicht im Dokument belegt)", result.FinalizedResponse);
        Assert.Contains("repair_to_no_answer", result.Diagnostics);
    }

    [Fact]
    public void H0AndPlainNoAnswerRepliesPassThrough()
    {
        // The test expects default options to skip the audit: no map, no claims, answer unchanged.
        var h0 = ClaimAuditPipeline.Run(Answer, Document, new ClaimAuditOptions());
        Assert.Equal((Answer, null, 0), (h0.FinalizedResponse, h0.DocumentMap, h0.Claims.Count));

        // An answer that already says the document has nothing is expected to pass through
        // untouched.
        var noAnswer = ClaimAuditPipeline.Run("Nicht im Dokument genannt.", Document, new ClaimAuditOptions { Variant = HierarchyVariant.H4 });
        Assert.Equal("Nicht im Dokument genannt.", noAnswer.FinalizedResponse);
        Assert.Contains("no_answer_passthrough", noAnswer.Diagnostics);
    }

    [Fact]
    public void H1UsesBareUnitsAndH2TheDocumentMapBothAnnotating()
    {
        var h1 = ClaimAuditPipeline.Run(Answer, Document, new ClaimAuditOptions { Variant = HierarchyVariant.H1 });
        var h2 = ClaimAuditPipeline.Run(Answer, Document, new ClaimAuditOptions { Variant = HierarchyVariant.H2 });

        // H1 keeps units without sections, while H2 groups them under the single heading.
        Assert.Empty(h1.DocumentMap!.Sections);
        Assert.Contains("h1_units_only", h1.DocumentMap.Diagnostics);
        Assert.Single(h2.DocumentMap!.Sections);
        const string note = "\n[Hinweis] Claim-Audit: 2 Aussage(n) nicht im Dokument belegt oder widersprochen.";
        // Line endings are normalised so the comparison holds whatever line break the appended
        // note uses. The count of 2 covers the contradicted and the unsupported line.
        Assert.Equal(Answer + note, h1.FinalizedResponse.ReplaceLineEndings("\n"));
        Assert.Equal(Answer + note, h2.FinalizedResponse.ReplaceLineEndings("\n"));
        Assert.False(h2.RepairAttempted);
    }

    [Fact]
    public void H3AsksTheCheckerOnlyForUndecidedGeneralClaims()
    {
        var supporting = new Checker(EvidenceVerdict.Supported);
        // The general sentence becomes claim-1 and the contradicted one claim-2. Only claim-1 is
        // still undecided after the deterministic audit, so only it reaches the checker.
        var result = ClaimAuditPipeline.Run(General + "\n" + Contradicted, Document,
            new ClaimAuditOptions { Variant = HierarchyVariant.H3, SemanticChecker = supporting });

        Assert.Equal(["claim-1"], supporting.Asked);
        Assert.Equal([EvidenceVerdict.Supported, EvidenceVerdict.Contradicted], result.Decisions.Select(d => d.Verdict));
        Assert.Contains("semantic_used:claim-1:Supported", result.Diagnostics);

        var silent = new Checker(null);
        // When the checker gives no decision, the deterministic reason for the general claim
        // remains.
        var kept = ClaimAuditPipeline.Run(General, Document, new ClaimAuditOptions { Variant = HierarchyVariant.H3, SemanticChecker = silent });
        Assert.Equal("general_weak_support", Assert.Single(kept.Decisions).Reason);

        var notAsked = new Checker(EvidenceVerdict.Supported);
        // H2 has no semantic step, so a configured checker is never called.
        ClaimAuditPipeline.Run(General, Document, new ClaimAuditOptions { Variant = HierarchyVariant.H2, SemanticChecker = notAsked });
        Assert.Empty(notAsked.Asked);
    }

    [Fact]
    public async Task ElapsedBudgetTimesOutAndNeverLeavesAClaimSupported()
    {
        // The one-second budget runs out while the checker waits. The expected result is a timeout
        // rather than a cancellation, and NotEnoughEvidence instead of the checker's Supported,
        // with the answer unchanged.
        var result = await ClaimAuditPipeline.RunAsync(General, Document, new ClaimAuditOptions
        {
            Variant = HierarchyVariant.H3,
            SemanticChecker = new Checker(EvidenceVerdict.Supported, waitForCancellation: true),
            AuditBudget = TimeSpan.FromSeconds(1),
        });

        Assert.True(result.TimedOut);
        Assert.False(result.Cancelled);
        Assert.Equal((EvidenceVerdict.NotEnoughEvidence, "timeout_never_supported"),
            (Assert.Single(result.Decisions).Verdict, result.Decisions[0].Reason));
        Assert.Equal(General, result.FinalizedResponse);
    }

    [Fact]
    public async Task CallersCancellationMarksTheResultCancelled()
    {
        // An already cancelled token is expected to stop the audit with the answer left as it was.
        var result = await ClaimAuditPipeline.RunAsync(Answer, Document, new ClaimAuditOptions { Variant = HierarchyVariant.H2 },
            new CancellationToken(true));

        Assert.Equal((true, false), (result.Cancelled, result.TimedOut));
        Assert.Contains("claim_audit_cancelled", result.Diagnostics);
        Assert.Equal(Answer, result.FinalizedResponse);
    }
}
