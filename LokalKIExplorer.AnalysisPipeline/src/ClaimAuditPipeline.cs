/*
 * Audits a finished answer against its source document: the answer is split into atomic claims,
 * each claim is given evidence units from a document map, and each is judged by a deterministic
 * auditor and, from H3 on, by an optional semantic checker. RunAsync returns early for H0, for
 * empty input and for bare no-answer replies. Otherwise it collects one decision per claim,
 * downgrades Supported verdicts touched by a timeout or an error, and then either line-repairs the
 * answer (H4 and up) or appends a summary hint. One linked token source shares the time budget
 * across every step, and one diagnostics list is filled by the helpers and returned with the
 * result.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LokalKIExplorer.AnalysisPipeline;

public static class ClaimAuditPipeline
{
  public static async Task<ClaimAuditResult> RunAsync(
    string? finalizedResponse,
    string? documentText,
    ClaimAuditOptions options,
    CancellationToken cancellationToken = default)
  {
    // A null options object falls back to defaults before any of its members are read.
    options ??= new ClaimAuditOptions();
    var sw = Stopwatch.StartNew();
    // Every return path hands this same list to the result, so these seed entries always lead the
    // diagnostics.
    var diagnostics = new List<string>
    {
      $"variant={options.Variant}",
      $"audit_budget_ms={(int)options.AuditBudget.TotalMilliseconds}",
      "evidence_mode=post-answer_evidence_map",
    };

    // H0 switches the audit off. A null response becomes an empty string for both the original and
    // final text, and a caller cancellation is only reported as a flag.
    if (options.Variant == HierarchyVariant.H0 || string.IsNullOrWhiteSpace(finalizedResponse)
        || string.IsNullOrWhiteSpace(documentText))
    {
      sw.Stop();
      return new ClaimAuditResult(options.Variant, finalizedResponse ?? "", finalizedResponse ?? "",
        null, Array.Empty<AtomicClaim>(), Array.Empty<ClaimAuditDecision>(), false,
        cancellationToken.IsCancellationRequested, false, sw.ElapsedMilliseconds, diagnostics);
    }

    // A short reply that only says the document lacks the answer is returned unchanged, without
    // extracting claims.
    if (IsCleanNoAnswer(finalizedResponse))
    {
      sw.Stop();
      diagnostics.Add("no_answer_passthrough");
      return new ClaimAuditResult(options.Variant, finalizedResponse, finalizedResponse, null,
        Array.Empty<AtomicClaim>(), Array.Empty<ClaimAuditDecision>(), false, false, false,
        sw.ElapsedMilliseconds, diagnostics);
    }

    // The linked token fires on caller cancellation or when the budget expires. A zero or negative
    // budget sets no time limit.
    using var budgetCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    if (options.AuditBudget > TimeSpan.Zero)
      budgetCts.CancelAfter(options.AuditBudget);
    var cancel = budgetCts.Token;

    try
    {
      DocumentMap map;
      // Variants below H2 build bare source units with no section summaries. The diagnostics
      // record that only units were used.
      if (options.Variant >= HierarchyVariant.H2)
      {
        map = DocumentMapBuilder.Build(documentText, options.OcrDocument, cancel);
        diagnostics.AddRange(map.Diagnostics);
      }
      else
      {
        var units = SourceUnitBuilder.Build(documentText, options.OcrDocument);
        map = new DocumentMap(units, Array.Empty<DocumentSectionSummary>(), Array.Empty<string>(),
          Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
          new[] { "h1_units_only", $"source_units={units.Count}" });
      }

      diagnostics.Add($"injection_units={map.SourceUnits.Count(SourceUnitBuilder.IsPromptInjection)}");

      var claims = AtomicClaimExtractor.Extract(finalizedResponse);
      claims = AtomicClaimExtractor.AssignEvidence(claims, map, 4);
      diagnostics.Add($"claims={claims.Count}");

      var decisions = new List<ClaimAuditDecision>();
      foreach (var claim in claims)
      {
        // The budget is checked once per claim. A throw here lands in the catch below, which
        // discards every decision made so far.
        cancel.ThrowIfCancellationRequested();
        // Units flagged as prompt injection never count as evidence. If none of the referenced
        // units remain, the claim gets NotEnoughEvidence, and each referenced id is logged as
        // rejected instead of falling back to the document's first units.
        var evidence = map.SourceUnits
          .Where(u => claim.EvidenceUnitIds.Contains(u.Id))
          .Where(u => !SourceUnitBuilder.IsPromptInjection(u)).ToList();

        if (evidence.Count == 0)
        {
          foreach (var r in claim.EvidenceUnitIds)
            diagnostics.Add($"rejected:{claim.Id}:{r}:missing_or_injection");
          decisions.Add(new ClaimAuditDecision(claim.Id, EvidenceVerdict.NotEnoughEvidence,
            "no_evidence_assigned", false, Array.Empty<string>(),
            new[] { "no_evidence_assigned", "no_fallback_first_units" }));
          continue;
        }

        var deterministic = DeterministicClaimAuditor.Audit(claim, evidence, cancel);

        // The semantic checker is consulted only from H3 on, only for General claims the
        // deterministic auditor could not decide, and a null result keeps the deterministic
        // verdict.
        if (options.Variant >= HierarchyVariant.H3
            && deterministic.Verdict == EvidenceVerdict.NotEnoughEvidence
            && options.SemanticChecker != null
            && claim.ClaimType == AtomicClaimType.General)
        {
          var nonInjection = evidence.Where(u => !SourceUnitBuilder.IsPromptInjection(u)).ToList();
          if (nonInjection.Count > 0)
          {
            // A non-null semantic result replaces the deterministic decision as a whole, including
            // its reason and diagnostics.
            var semantic = await options.SemanticChecker.CheckAsync(claim, nonInjection, cancel)
              .ConfigureAwait(false);
            if (semantic != null)
            {
              deterministic = semantic;
              diagnostics.Add($"semantic_used:{claim.Id}:{semantic.Verdict}");
            }
          }
          else
          {
            diagnostics.Add("semantic_skipped_injection_only:" + claim.Id);
          }
        }

        decisions.Add(deterministic);
      }

      // This branch runs when the budget token fired but no step threw. Partial decisions are
      // kept, but none may stay Supported; the response is returned unrepaired and the timeout
      // flag is set.
      if (cancel.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
      {
        sw.Stop();
        diagnostics.Add("claim_audit_timeout");
        diagnostics.Add("timeout_after_work=true");
        diagnostics.Add($"elapsed_ms={sw.ElapsedMilliseconds}");
        var safeDecisions = decisions.Select(d => d.Verdict == EvidenceVerdict.Supported
          ? d with { Verdict = EvidenceVerdict.NotEnoughEvidence, Reason = "timeout_never_supported" }
          : d).ToList();
        return new ClaimAuditResult(options.Variant, finalizedResponse, finalizedResponse,
          map, claims, safeDecisions, false, false, true, sw.ElapsedMilliseconds, diagnostics);
      }

      // A reason mentioning timeout or cancel, or a diagnostic mentioning parser, marks a decision
      // as erroneous. Only erroneous Supported decisions are downgraded: a Supported decision with
      // reason "semantic_timeout" becomes NotEnoughEvidence, while a Contradicted one with the
      // same reason is left as it is.
      if (decisions.Any(d => d.Reason.Contains("timeout", StringComparison.OrdinalIgnoreCase)
                               || d.Reason.Contains("cancel", StringComparison.OrdinalIgnoreCase)
                               || d.Diagnostics.Any(x => x.Contains("parser", StringComparison.OrdinalIgnoreCase))))
      {
        decisions = decisions.Select(d =>
          d.Verdict == EvidenceVerdict.Supported
          && (d.Reason.Contains("timeout", StringComparison.OrdinalIgnoreCase)
              || d.Reason.Contains("cancel", StringComparison.OrdinalIgnoreCase)
              || d.Diagnostics.Any(x => x.Contains("parser", StringComparison.OrdinalIgnoreCase)))
            ? d with { Verdict = EvidenceVerdict.NotEnoughEvidence, Reason = "error_never_supported" }
            : d).ToList();
      }

      string finalized = finalizedResponse;
      bool attempted = false;

      // The attempted flag is set only on the repair path. Lower variants only append a summary
      // hint.
      if (options.Variant >= HierarchyVariant.H4)
      {
        attempted = true;
        finalized = RepairOnce(finalizedResponse, claims, decisions,
          options.NotEvidencedMarker, diagnostics);
      }
      else
      {
        finalized = AnnotateUnsupported(finalizedResponse, claims, decisions,
          options.NotEvidencedMarker, diagnostics);
      }

      sw.Stop();
      diagnostics.Add($"elapsed_ms={sw.ElapsedMilliseconds}");
      return new ClaimAuditResult(options.Variant, finalizedResponse, finalized, map, claims,
        decisions, attempted, false, false, sw.ElapsedMilliseconds, diagnostics);
    }
    catch (OperationCanceledException)
    {
      sw.Stop();
      var byCaller = cancellationToken.IsCancellationRequested;
      diagnostics.Add(byCaller ? "claim_audit_cancelled" : "claim_audit_timeout");
      return new ClaimAuditResult(options.Variant, finalizedResponse, finalizedResponse, null,
        Array.Empty<AtomicClaim>(), Array.Empty<ClaimAuditDecision>(), false,
        cancellationToken.IsCancellationRequested, !byCaller, sw.ElapsedMilliseconds, diagnostics);
    }
  }

  /// <summary>
  /// Run blocks the calling thread until the audit finishes. GetResult rethrows the original
  /// exception rather than an AggregateException.
  /// </summary>
  public static ClaimAuditResult Run(string? finalizedResponse, string? documentText, ClaimAuditOptions options,
    CancellationToken cancellationToken = default)
    => RunAsync(finalizedResponse, documentText, options, cancellationToken)
      .ConfigureAwait(false).GetAwaiter().GetResult();

  /// <summary>
  /// Line endings are normalised, and the text is accepted only if it has at most 160 characters
  /// and one or two non-empty lines, each a no-answer phrase or a hint line. "Nicht im Dokument
  /// genannt." passes; the same phrase followed by two more lines fails.
  /// </summary>
  internal static bool IsCleanNoAnswer(string? response)
  {
    var t = (response ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
    if (t.Length == 0 || t.Length > 160)
      return false;
    var lines = t.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (lines.Length == 0 || lines.Length > 2)
      return false;
    return lines.All(l => CleanNoAnswerRegex.IsMatch(l) || HintLineRegex.IsMatch(l));
  }

  /// <summary>
  /// Lines starting with these tags or the arrow are treated as annotations rather than content,
  /// both by the no-answer test and by the repair.
  /// </summary>
  private static readonly Regex HintLineRegex = new(
    @"^(\[Hinweis\]|\[Fehler\]|\[Analyse abgebrochen\]|\[ENTFERNT\]|▶)",
    RegexOptions.IgnoreCase | RegexOptions.Compiled);

  /// <summary>
  /// The whole trimmed line must be one of these phrases, matched case-insensitively, with an
  /// optional final period.
  /// </summary>
  private static readonly Regex CleanNoAnswerRegex = new(
    @"^\s*(nicht\s+im\s+dokument\s+(genannt|belegt|enthalten|gefunden)|keine\s+angabe(?:\s+im\s+dokument)?|im\s+dokument\s+nicht\s+(genannt|enthalten)|keine\s+information(?:en)?\s+(hierzu|dazu|im\s+dokument))\s*\.?\s*$",
    RegexOptions.IgnoreCase | RegexOptions.Compiled);

  /// <summary>
  /// The response is unchanged unless some claim qualifies. Then one hint line with the count and
  /// the marker is appended after trailing whitespace is trimmed.
  /// </summary>
  private static string AnnotateUnsupported(string response, IReadOnlyList<AtomicClaim> claims,
    IReadOnlyList<ClaimAuditDecision> decisions, string marker, List<string> diagnostics)
  {
    if (IsCleanNoAnswer(response))
      return response;

    // Only claims of the critical types (numbers, dates, amounts, identifiers, measures)
    // count when they merely lack evidence. Contradicted claims count for every type.
    var unsupported = decisions
      .Where(d => d.Verdict is EvidenceVerdict.NotEnoughEvidence or EvidenceVerdict.Contradicted)
      .Join(claims, d => d.ClaimId, c => c.Id, (d, c) => (d, c))
      .Where(x => x.c.ClaimType is AtomicClaimType.Number or AtomicClaimType.Date or AtomicClaimType.Amount or AtomicClaimType.Identifier or AtomicClaimType.Measure
                  || x.d.Verdict == EvidenceVerdict.Contradicted)
      .ToList();

    if (unsupported.Count == 0)
      return response;

    var sb = new System.Text.StringBuilder(response.TrimEnd());
    sb.AppendLine();
    sb.Append("[Hinweis] Claim-Audit: ");
    sb.Append(unsupported.Count);
    sb.Append(" Aussage(n) ");
    sb.Append(marker);
    sb.Append(" oder widersprochen.");
    diagnostics.Add($"annotated_unsupported={unsupported.Count}");
    return sb.ToString();
  }

  private static string RepairOnce(string response, IReadOnlyList<AtomicClaim> claims,
    IReadOnlyList<ClaimAuditDecision> decisions, string marker, List<string> diagnostics)
  {
    if (IsCleanNoAnswer(response))
      return response;

    // Claim ids in the decisions must be unique, because ToDictionary throws on a duplicate key.
    var byId = decisions.ToDictionary(d => d.ClaimId, d => d);
    var lines = response.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();

    // A line matches a claim if it contains the claim text, or contains at least half (minimum
    // one) of the claim's critical tokens, or the trimmed line is itself part of the claim text.
    // With 3 tokens, 3/2 gives 1, so one token suffices; with 4 tokens, two are needed.
    static bool LineMatchesClaim(string line, AtomicClaim claim, string trim)
      => line.Contains(claim.Text, StringComparison.OrdinalIgnoreCase)
         || (claim.CriticalTokens.Count > 0
             && claim.CriticalTokens.Count(t => line.Contains(t, StringComparison.OrdinalIgnoreCase))
               >= Math.Max(1, claim.CriticalTokens.Count / 2))
         || claim.Text.Contains(trim, StringComparison.OrdinalIgnoreCase);

    var outLines = new List<string>();
    int removed = 0, qualified = 0;
    foreach (var line in lines)
    {
      var trim = line.Trim();
      if (trim.Length == 0)
      {
        outLines.Add(line);
        continue;
      }
      // Blank, hint and [QUELLE] lines are kept verbatim, so the repair never drops its own
      // annotations or source lines.
      if (HintLineRegex.IsMatch(trim) || trim.StartsWith("[QUELLE]", StringComparison.OrdinalIgnoreCase))
      {
        outLines.Add(line);
        continue;
      }

      var matchingClaims = claims.Where(c => LineMatchesClaim(line, c, trim)).ToList();
      if (matchingClaims.Count == 0)
      {
        outLines.Add(line);
        continue;
      }

      // Precedence: a line whose claims are all Supported is kept; otherwise any Contradicted
      // claim deletes it; otherwise any NotEnoughEvidence claim marks it. For example, a line
      // matching one Supported and one NotEnoughEvidence claim is marked. A line whose claims have
      // no decision is kept.
      bool anyContradicted = matchingClaims.Any(c =>
        byId.TryGetValue(c.Id, out var d) && d.Verdict == EvidenceVerdict.Contradicted);
      bool anyNot = matchingClaims.Any(c =>
        byId.TryGetValue(c.Id, out var d) && d.Verdict == EvidenceVerdict.NotEnoughEvidence);
      bool allSupported = matchingClaims.All(c =>
        byId.TryGetValue(c.Id, out var d) && d.Verdict == EvidenceVerdict.Supported);

      if (allSupported)
        outLines.Add(line);
      else if (anyContradicted)
        removed++;
      else if (anyNot)
      {
        if (!line.Contains(marker, StringComparison.OrdinalIgnoreCase))
        {
          // Marking uses the trimmed line, so its indentation is lost. A line already carrying the
          // marker is not marked twice.
          outLines.Add(trim + " (" + marker + ")");
          qualified++;
        }
        else
          outLines.Add(line);
      }
      else
        outLines.Add(line);
    }

    // If no line changed, the summary annotation still reports unsupported claims that matched no
    // line.
    if (removed == 0 && qualified == 0)
      return AnnotateUnsupported(response, claims, decisions, marker, diagnostics);

    // If removal left only blanks, hints and source lines, the whole answer becomes a fixed
    // no-answer sentence carrying the marker.
    bool hasSubstantive = outLines.Any(l =>
    {
      var t = l.Trim();
      return t.Length > 0 && !HintLineRegex.IsMatch(t) && !t.StartsWith("[QUELLE]", StringComparison.OrdinalIgnoreCase);
    });
    if (!hasSubstantive)
    {
      diagnostics.Add("repair_to_no_answer");
      return $"Nicht im Dokument belegt bzw. widersprochen. ({marker})";
    }

    diagnostics.Add($"repair_removed={removed}");
    diagnostics.Add($"repair_qualified={qualified}");
    if (removed > 0 || qualified > 0)
    {
      // The repair header becomes the first line, and the output always uses "\n" line endings,
      // whatever the input used.
      outLines.Insert(0, $"[Hinweis] Claim-Audit-Reparatur: {removed} entfernt, {qualified} eingeschränkt.");
    }

    return string.Join("\n", outLines);
  }
}
