/*
 * Judges one atomic claim against its evidence units with fixed rules and returns a verdict, a
 * reason code, evidence ids and a diagnostics trail. Audit first drops units flagged as prompt
 * injection. It stops early when no evidence is left, or when low-confidence OCR text holds a
 * critical token. Otherwise it picks one checker by the first case that fits, in this order:
 * amount, date, measure, negation, token-typed claims, then general word overlap. All checkers
 * append to one shared diagnostics list, which Decision finally hands to the result. Normalizers
 * bring amounts, numbers and dates on both sides into one comparable text form, and value checks
 * run per evidence group so a value is tied to the subject beside it.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>
/// Deterministischer Backup-/Offline-Claim-Auditor als Gegenpruefung zum Judge (ohne LLM oder Netz).
/// </summary>
public static class DeterministicClaimAuditor
{
    /// <summary>
    /// Requires a non-null claim; a null unit list counts as empty. Without usable units no
    /// evidence ids are reported. Otherwise the decision lists the ids of all non-injected units,
    /// whether or not they matched.
    /// </summary>
    public static ClaimAuditDecision Audit(
        AtomicClaim claim,
        IReadOnlyList<SourceUnit> evidenceUnits,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var diagnostics = new List<string>();
        // Units flagged by SourceUnitBuilder.IsPromptInjection take no part in any later check;
        // they only leave a rejected entry in the diagnostics below.
        var safeUnits = (evidenceUnits ?? Array.Empty<SourceUnit>())
            .Where(u => !SourceUnitBuilder.IsPromptInjection(u))
            .ToList();

        foreach (var injected in (evidenceUnits ?? Array.Empty<SourceUnit>()).Where(SourceUnitBuilder.IsPromptInjection))
        {
            diagnostics.Add("rejected:" + injected.Id + ":prompt_injection");
        }

        // With no units left, the reason code is appended after any rejection entries.
        if (safeUnits.Count == 0)
        {
            return new ClaimAuditDecision(
                claim.Id,
                EvidenceVerdict.NotEnoughEvidence,
                "no_evidence_assigned",
                false,
                Array.Empty<string>(),
                diagnostics.Count == 0 ? new[] { "no_evidence_assigned" } : diagnostics.Concat(["no_evidence_assigned"]).ToArray());
        }

        // An OCR unit blocks the audit when it holds one of the claim's critical tokens, either as
        // text or as an equal normalized amount or date. It must also have a confidence below
        // 0.75, or diagnostics marking low or unknown confidence. Only amount, date, number,
        // identifier and name claims are blocked this way.
        var ocrConflict = safeUnits.Any(u =>
            u.IsOcr &&
            claim.CriticalTokens.Any(t => u.Text.Contains(t, StringComparison.OrdinalIgnoreCase) || ContainsNormalizedAmountOrDate(u.Text, t)) &&
            (u.OcrConfidence <= 0.0 || u.OcrConfidence < 0.75 ||
             u.Diagnostics.Any(d => d.Contains("ocr_low_confidence", StringComparison.OrdinalIgnoreCase) ||
                                    d.Contains("ocr_confidence_unknown", StringComparison.OrdinalIgnoreCase)))) &&
            claim.ClaimType is AtomicClaimType.Amount or AtomicClaimType.Date or AtomicClaimType.Number or AtomicClaimType.Identifier or AtomicClaimType.Name;

        if (ocrConflict)
        {
            return new ClaimAuditDecision(
                claim.Id,
                EvidenceVerdict.NotEnoughEvidence,
                "ocr_critical_token_uncertain",
                false,
                safeUnits.Select(u => u.Id).ToList(),
                diagnostics.Concat(["ocr_critical_token_uncertain"]).ToList());
        }

        // evidenceNorm is the lowercased, whitespace-collapsed text of all safe units joined by
        // newlines, and the checkers search it for tokens.
        var merged = string.Join("\n", safeUnits.Select(u => u.Text));
        var evidenceNorm = Normalize(merged);
        var claimNorm = Normalize(claim.Text);

        // The order picks the checker. A currency amount anywhere in the text sends the claim to
        // the amount check even if it is typed as a date, and 'nicht mehr als 5 kg' reaches the
        // measure check before negation is ever considered.
        if (claim.ClaimType == AtomicClaimType.Amount || AmountRegex.IsMatch(claim.Text))
            return AuditAmounts(claim, safeUnits, evidenceNorm, diagnostics);
        if (claim.ClaimType == AtomicClaimType.Date || DateRegex.IsMatch(claim.Text))
            return AuditDates(claim, safeUnits, evidenceNorm, diagnostics);
        if (claim.ClaimType == AtomicClaimType.Measure || MeasureRegex.IsMatch(claim.Text))
            return AuditMeasures(claim, safeUnits, evidenceNorm, diagnostics);
        if (claim.IsNegation || claim.ClaimType == AtomicClaimType.Negation)
            return AuditNegation(claim, safeUnits, evidenceNorm, diagnostics);
        if (claim.ClaimType is AtomicClaimType.Number or AtomicClaimType.Identifier or AtomicClaimType.Name or AtomicClaimType.Material)
            return AuditCriticalTokens(claim, safeUnits, evidenceNorm, diagnostics);

        return AuditGeneralSupport(claim, safeUnits, evidenceNorm, claimNorm, diagnostics);
    }

    /// <summary>
    /// Compares normalized amounts per evidence group and binds them to the claim's subject tokens.
    /// Conflict is tested before support, so one group that names the subject with a different
    /// amount in the same currency contradicts the claim even if another group supports it.
    /// </summary>
    private static ClaimAuditDecision AuditAmounts(
        AtomicClaim claim, IReadOnlyList<SourceUnit> units, string evidenceNorm, List<string> diagnostics)
    {
        // Amounts become 'number|CURRENCY' strings, e.g. '1.234,56 €' gives '1234.56|EUR', so
        // equal amounts written differently compare equal.
        var claimAmounts = AmountRegex.Matches(claim.Text)
            .Select(m => NormalizeAmount(m.Value))
            .Where(a => a.Length > 0)
            .Distinct()
            .ToList();

        // Reached when the claim is typed Amount but its text holds no amount with a currency.
        if (claimAmounts.Count == 0)
            return AuditCriticalTokens(claim, units, evidenceNorm, diagnostics);

        var subjects = ExtractSubjectTokens(claim);
        var groups = GroupEvidence(units);
        var bestMatch = false;
        var conflict = false;

        foreach (var group in groups)
        {
            var groupText = string.Join("\n", group.Select(u => u.Text));
            var groupAmounts = AmountRegex.Matches(groupText)
                .Select(m => NormalizeAmount(m.Value))
                .Where(a => a.Length > 0)
                .Distinct()
                .ToList();
            // A table-row group binds when the subject appears in the row itself. A free-standing
            // unit binds when the subject appears in any unit of the same section.
            var hasTableRow = group.Any(u => u.Row.HasValue && !string.IsNullOrEmpty(u.TableId));
            var subjectInGroup = subjects.Count == 0 || subjects.Any(s => groupText.Contains(s, StringComparison.OrdinalIgnoreCase));
            var sameSectionMatch = subjects.Count == 0 || SubjectInSameSection(subjects, group, units);
            var bindingOk = hasTableRow ? subjectInGroup : sameSectionMatch;
            // Any other capitalized entity word in the group blocks support from that group. Since
            // German nouns are capitalized, an ordinary noun outside the role and filler lists
            // counts too, e.g. 'Wartung' in 'Alpha Wartung 50,00 EUR' for subject Alpha.
            var foreignEntities = subjects.Count > 0 && HasForeignEntity(groupText, subjects);
            var amountMatches = claimAmounts.Any(a => groupAmounts.Contains(a, StringComparer.Ordinal));
            // A conflict needs the group to have amounts, none equal to the claim amount, and at
            // least one in the same currency family. For subject Alpha with '1.234,56 €' and a row
            // 'Alpha 1.200,00 EUR', the values are 1234.56|EUR against 1200|EUR, so the claim is
            // contradicted.
            var relatedAmountConflict = claimAmounts.Any(a =>
                groupAmounts.Count > 0 &&
                !groupAmounts.Contains(a, StringComparer.Ordinal) &&
                groupAmounts.Any(e => SameCurrencyFamily(a, e)));

            if (bindingOk && amountMatches && !foreignEntities)
                bestMatch = true;
            if (subjects.Count > 0 && subjectInGroup && relatedAmountConflict && !amountMatches)
                conflict = true;
        }

        if (conflict)
        {
            diagnostics.Add("amount_subject_conflict");
            return Decision(claim, EvidenceVerdict.Contradicted, "amount_contradicted", units, diagnostics);
        }

        if (bestMatch)
        {
            // Even with a matching amount, the claim's other critical tokens, such as a date or
            // identifier, must also be found somewhere in the evidence.
            if (!AllCriticalTokensCovered(claim, units, diagnostics))
                return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "critical_tokens_incomplete", units, diagnostics);
            return Decision(claim, EvidenceVerdict.Supported, "amount_supported", units, diagnostics);
        }

        // No group was both bound and matched. If the amount still occurs somewhere while the
        // claim names a subject, the amount is not tied to that subject, so the verdict stays
        // undecided.
        var claimHitsAtAll = claimAmounts.Any(a =>
            AmountRegex.Matches(string.Join("\n", units.Select(u => u.Text)))
                .Select(m => NormalizeAmount(m.Value))
                .Contains(a));

        if (claimHitsAtAll && subjects.Count > 0)
        {
            diagnostics.Add("amount_without_subject_binding");
            return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "amount_unbound_subject", units, diagnostics);
        }

        // Only a claim without subjects gets here with a contradiction: evidence amounts of its
        // currency exist, but none equals it.
        if (claimAmounts.Any(a =>
            {
                var all = AmountRegex.Matches(string.Join("\n", units.Select(u => u.Text)))
                    .Select(m => NormalizeAmount(m.Value))
                    .Where(x => x.Length > 0)
                    .ToList();
                return all.Count > 0 && !all.Contains(a, StringComparer.Ordinal) && all.Any(e => SameCurrencyFamily(a, e));
            }) && subjects.Count == 0)
        {
            return Decision(claim, EvidenceVerdict.Contradicted, "amount_contradicted", units, diagnostics);
        }

        return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "amount_not_in_evidence", units, diagnostics);
    }

    /// <summary>
    /// Works like the amount check on dates normalized to year-month-day text, with two
    /// differences. The subject must appear in the group's own text, with no section or
    /// foreign-entity test. A supporting group outweighs a conflicting one.
    /// </summary>
    private static ClaimAuditDecision AuditDates(
        AtomicClaim claim, IReadOnlyList<SourceUnit> units, string evidenceNorm, List<string> diagnostics)
    {
        // Date text that fails parsing stays as its lowercased text, so it can still match the
        // same spelling in the evidence.
        var claimDates = DateRegex.Matches(claim.Text)
            .Select(m => NormalizeDate(m.Value))
            .Where(d => d != null)
            .ToList();
        if (claimDates.Count == 0)
            return AuditCriticalTokens(claim, units, evidenceNorm, diagnostics);

        var subjects = ExtractSubjectTokens(claim);
        var groups = GroupEvidence(units);
        var bestMatch = false;
        var conflict = false;

        foreach (var group in groups)
        {
            var groupText = string.Join("\n", group.Select(u => u.Text));
            var evidenceDates = DateRegex.Matches(groupText)
                .Select(m => NormalizeDate(m.Value))
                .Where(d => d != null)
                .ToList();
            var subjectInGroup = subjects.Count == 0 || subjects.Any(s => groupText.Contains(s, StringComparison.OrdinalIgnoreCase));
            var dateMatches = claimDates.Any(d => evidenceDates.Contains(d));
            // Any other date in a group that names the subject counts as conflicting, whatever
            // that other date refers to.
            var relatedDateConflict = claimDates.Any(d => evidenceDates.Count > 0 && !evidenceDates.Contains(d));

            if (subjectInGroup && dateMatches)
                bestMatch = true;
            if (subjects.Count > 0 && subjectInGroup && relatedDateConflict && !dateMatches)
                conflict = true;
        }

        if (conflict && !bestMatch)
            return Decision(claim, EvidenceVerdict.Contradicted, "date_contradicted", units, diagnostics);
        if (bestMatch)
        {
            if (!AllCriticalTokensCovered(claim, units, diagnostics))
                return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "critical_tokens_incomplete", units, diagnostics);
            return Decision(claim, EvidenceVerdict.Supported, "date_supported", units, diagnostics);
        }

        // The date occurs somewhere in the evidence, but never in a group together with the
        // subject.
        if (subjects.Count > 0 && claimDates.Any(d =>
        {
            var all = DateRegex.Matches(string.Join("\n", units.Select(u => u.Text)))
                .Select(m => NormalizeDate(m.Value))
                .Where(x => x != null)
                .ToList();
            return all.Contains(d);
        }))
        {
            diagnostics.Add("date_without_subject_binding");
            return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "date_unbound_subject", units, diagnostics);
        }

        return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "date_not_in_evidence", units, diagnostics);
    }

    /// <summary>
    /// Returns on the first decisive pair, walking groups in GroupEvidence order and the claim's
    /// measures in text order. Units must match exactly after lowercasing and are not converted, so
    /// '0,5 cm' neither supports nor contradicts '5 mm'.
    /// </summary>
    private static ClaimAuditDecision AuditMeasures(
        AtomicClaim claim, IReadOnlyList<SourceUnit> units, string evidenceNorm, List<string> diagnostics)
    {
        // Group 1 of MeasureRegex is the number and group 2 the unit. '5,0 mm' gives ('5', 'mm')
        // because the comma becomes a point and the trailing zero and point are trimmed.
        var claimMeasures = MeasureRegex.Matches(claim.Text)
            .Select(m => (Value: NormalizeNumber(m.Groups[1].Value), Unit: m.Groups[2].Value.ToLowerInvariant()))
            .ToList();
        var subjects = ExtractSubjectTokens(claim);

        foreach (var group in GroupEvidence(units))
        {
            var groupText = string.Join("\n", group.Select(u => u.Text));
            var subjectInGroup = subjects.Count == 0 || subjects.Any(s => groupText.Contains(s, StringComparison.OrdinalIgnoreCase));
            var groupMeasures = MeasureRegex.Matches(groupText)
                .Select(m => (Value: NormalizeNumber(m.Groups[1].Value), Unit: m.Groups[2].Value.ToLowerInvariant()))
                .ToList();

            foreach (var cm in claimMeasures)
            {
                // Tested before the match, so a group holding both '5 mm' and '7 mm' contradicts a
                // claim of 5 mm.
                var unitConflict = groupMeasures.Any(em => em.Unit == cm.Unit && em.Value != cm.Value);
                if (subjectInGroup && unitConflict)
                    return Decision(claim, EvidenceVerdict.Contradicted, "measure_contradicted", units, diagnostics);
                if (subjectInGroup && groupMeasures.Any(em => em.Value == cm.Value && em.Unit == cm.Unit))
                {
                    if (!AllCriticalTokensCovered(claim, units, diagnostics))
                        return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "critical_tokens_incomplete", units, diagnostics);
                    return Decision(claim, EvidenceVerdict.Supported, "measure_supported", units, diagnostics);
                }
            }
        }

        return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "measure_not_in_evidence", units, diagnostics);
    }

    private static ClaimAuditDecision AuditNegation(
        AtomicClaim claim, IReadOnlyList<SourceUnit> units, string evidenceNorm, List<string> diagnostics)
    {
        // Positive tokens are critical tokens of three or more characters that contain no negation
        // word.
        var positives = claim.CriticalTokens
            .Where(t => !NegationInEvidenceRegex.IsMatch(t) && t.Length >= 3)
            .ToList();
        // A positive match needs a token found in the evidence with no negation word close before
        // or after it, tested by HasNegatedTokenNear on the raw joined text.
        var hasPositiveMatch = positives.Any(t =>
            evidenceNorm.Contains(Normalize(t), StringComparison.OrdinalIgnoreCase) &&
            !HasNegatedTokenNear(string.Join("\n", units.Select(u => u.Text)), t));

        // Support is looser: any negation word anywhere plus any positive token anywhere, with no
        // proximity. So Contradicted comes back only when the evidence holds no negation word at
        // all.
        var evidenceNegates = NegationInEvidenceRegex.IsMatch(string.Join(" ", units.Select(u => u.Text))) &&
                              positives.Any(t => evidenceNorm.Contains(Normalize(t), StringComparison.OrdinalIgnoreCase));

        if (hasPositiveMatch && !evidenceNegates)
            return Decision(claim, EvidenceVerdict.Contradicted, "negation_contradicted_by_positive_evidence", units, diagnostics);
        if (evidenceNegates)
            return Decision(claim, EvidenceVerdict.Supported, "negation_supported", units, diagnostics);
        return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "negation_not_evidenced", units, diagnostics);
    }

    /// <summary>
    /// Counts the claim's non-noise critical tokens found in the evidence. All found gives support,
    /// some found gives incomplete, and none found gives missing.
    /// </summary>
    private static ClaimAuditDecision AuditCriticalTokens(
        AtomicClaim claim, IReadOnlyList<SourceUnit> units, string evidenceNorm, List<string> diagnostics)
    {
        if (claim.CriticalTokens.Count == 0)
            return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "no_critical_tokens", units, diagnostics);

        var hits = 0;
        var misses = 0;
        foreach (var token in claim.CriticalTokens.Where(t => !IsNoiseCriticalToken(t)))
        {
            var tn = Normalize(token);
            // Tokens that normalize to under two characters count as neither hit nor miss. If
            // every token is skipped, hits stay zero and the result is critical_tokens_missing.
            if (tn.Length < 2)
                continue;
            if (ExactOrNormalizedContains(evidenceNorm, tn))
                hits++;
            else
                misses++;
        }

        // For numbers and identifiers, a number mismatch overrides the tally. Claim and evidence
        // must both contain numbers, none of the claim's may appear, and a descriptive word of the
        // claim must appear. An identifier claim 'Rechnungsnummer lautet 12345' against
        // 'Rechnungsnummer: 12346' finds 'rechnungsnummer' and is contradicted.
        if (claim.ClaimType is AtomicClaimType.Number or AtomicClaimType.Identifier)
        {
            var claimNums = NumberRegex.Matches(claim.Text).Select(m => NormalizeNumber(m.Value)).ToHashSet();
            var evidenceNums = NumberRegex.Matches(string.Join("\n", units.Select(u => u.Text))).Select(m => NormalizeNumber(m.Value)).ToHashSet();
            if (claimNums.Count > 0 && evidenceNums.Count > 0 && claimNums.All(c => !evidenceNums.Contains(c)))
            {
                // Up to four words of four or more letters, in text order after dropping filler
                // words, serve as hints that the evidence speaks of the same thing.
                var nameHints = Regex.Matches(claim.Text, @"[A-Za-zÄÖÜäöüß]{4,}")
                    .Select(m => m.Value)
                    .Where(w => !IsWeak(w))
                    .Take(4)
                    .ToList();
                if (nameHints.Count > 0 &&
                    nameHints.Count(w => evidenceNorm.Contains(Normalize(w), StringComparison.OrdinalIgnoreCase)) >= 1)
                    return Decision(claim, EvidenceVerdict.Contradicted, "critical_token_conflict", units, diagnostics);
            }
        }

        if (hits > 0 && misses == 0)
            return Decision(claim, EvidenceVerdict.Supported, "critical_tokens_supported", units, diagnostics);
        if (hits > 0 && misses > 0)
        {
            diagnostics.Add($"hits={hits};misses={misses}");
            return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "critical_tokens_incomplete", units, diagnostics);
        }
        if (hits == 0)
            return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "critical_tokens_missing", units, diagnostics);

        diagnostics.Add($"hits={hits};misses={misses}");
        return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "critical_tokens_weak", units, diagnostics);
    }

    /// <summary>
    /// Support needs at least three quarters of the content tokens found, a relation, and every
    /// content token that is not a bare capitalized word. 3 of 4 found gives 0.75 and may pass; 2
    /// of 3 gives 0.67 and fails.
    /// </summary>
    private static ClaimAuditDecision AuditGeneralSupport(
        AtomicClaim claim, IReadOnlyList<SourceUnit> units, string evidenceNorm, string claimNorm, List<string> diagnostics)
    {
        var contentTokens = claim.CriticalTokens
            .Where(t => !IsWeak(t) && t.Length >= 4)
            .ToList();
        if (contentTokens.Count == 0)
            return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "no_content_tokens", units, diagnostics);

        var hitCount = contentTokens.Count(t => ExactOrNormalizedContains(evidenceNorm, Normalize(t)));
        var ratio = (double)hitCount / contentTokens.Count;
        if (hitCount == 0)
            return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "evidence_present_but_not_supporting", units, diagnostics);

        // A relation needs a relation word in the claim and at least two content tokens found, so
        // a claim with one content token never gets general support.
        var relationHit = RelationHintRegex.IsMatch(claim.Text) &&
                          contentTokens.Count(t => ExactOrNormalizedContains(evidenceNorm, Normalize(t))) >= 2;
        if (relationHit)
        {
            // If the claim joins parts with 'und', or the evidence has its own relation word, the
            // result stands. Otherwise at least two content tokens must appear in a single unit,
            // matched raw and case-insensitively.
            var claimHasAnd = claimNorm.Contains(" und ");
            var evidenceHasRelation = RelationHintRegex.IsMatch(string.Join(" ", units.Select(u => u.Text)));
            relationHit = !claimHasAnd && !evidenceHasRelation
                ? units.Any(u => contentTokens.Count(t => u.Text.Contains(t, StringComparison.OrdinalIgnoreCase)) >= 2)
                : true;
        }

        // Tokens that are one capitalized word of letters and hyphens are taken as names and left
        // out of this test; they count only toward the ratio.
        var relationalContentHits = contentTokens
            .Where(t => !LooksLikeProperNameOnly(t))
            .ToList();
        var contentOk = relationalContentHits.Count == 0 ||
                        relationalContentHits.All(t => ExactOrNormalizedContains(evidenceNorm, Normalize(t)));

        if (ratio >= 0.75 && relationHit && contentOk)
            return Decision(claim, EvidenceVerdict.Supported, "general_supported", units, diagnostics);
        diagnostics.Add($"support_ratio={ratio:0.00}");
        diagnostics.Add(relationHit ? "relation_present" : "relation_missing");
        if (!contentOk)
            diagnostics.Add("relational_content_missing");
        return Decision(claim, EvidenceVerdict.NotEnoughEvidence, "general_weak_support", units, diagnostics);
    }

    /// <summary>
    /// Runs after a typed value matched, to demand the rest of the claim's tokens too. A claim with
    /// at most one non-noise token passes without any search. A failure adds one
    /// critical_incomplete_misses=N entry.
    /// </summary>
    private static bool AllCriticalTokensCovered(AtomicClaim claim, IReadOnlyList<SourceUnit> units, List<string> diagnostics)
    {
        var important = claim.CriticalTokens.Where(t => !IsNoiseCriticalToken(t)).ToList();
        if (important.Count <= 1)
            return true;
        var evidenceNorm = Normalize(string.Join("\n", units.Select(u => u.Text)));
        var missed = 0;
        foreach (var token in important)
        {
            var tn = Normalize(token);
            if (tn.Length < 2)
                continue;
            // A token counts as found either as text or as an equal normalized amount or date.
            // Token '1.234,56 €' is found in evidence reading '1234,56 EUR', because both
            // normalize to 1234.56|EUR.
            if (!ExactOrNormalizedContains(evidenceNorm, tn) &&
                !ContainsNormalizedAmountOrDate(evidenceNorm, token))
                missed++;
        }
        if (missed > 0)
        {
            diagnostics.Add($"critical_incomplete_misses={missed}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Cells that share a table id and row form one group; every other unit forms its own group.
    /// Table rows come first, then single units in input order. An empty input yields one empty
    /// group.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<SourceUnit>> GroupEvidence(IReadOnlyList<SourceUnit> units)
    {
        var groups = new List<IReadOnlyList<SourceUnit>>();
        foreach (var tableGroup in units
                     .Where(u => u.Row.HasValue && !string.IsNullOrEmpty(u.TableId))
                     .GroupBy(u => (u.TableId!, u.Row)))
        {
            groups.Add(tableGroup.ToList());
        }

        foreach (var single in units.Where(u => !u.Row.HasValue || string.IsNullOrEmpty(u.TableId)))
        {
            groups.Add(new[] { single });
        }

        if (groups.Count == 0)
            groups.Add(units.ToList());
        return groups;
    }

    /// <summary>
    /// Units without a section id all share the key 'sec-0' and so count as one section. The
    /// subject may sit in any unit of those sections, even one outside the group.
    /// </summary>
    private static bool SubjectInSameSection(
        IReadOnlyList<string> subjects,
        IReadOnlyList<SourceUnit> group,
        IReadOnlyList<SourceUnit> allUnits)
    {
        var sections = group.Select(u => u.SectionId ?? "sec-0").Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        return allUnits.Where(u => sections.Contains(u.SectionId ?? "sec-0"))
            .Any(u => subjects.Any(s => u.Text.Contains(s, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Scans capitalized words of three or more characters. The first one that passes
    /// IsEntitySubject and is neither a subject nor 'GmbH' makes the group foreign.
    /// </summary>
    private static bool HasForeignEntity(string groupText, IReadOnlyList<string> subjects)
    {
        foreach (Match m in Regex.Matches(groupText, @"\b[A-ZÄÖÜ][A-Za-zÄÖÜäöüß0-9\-]{2,}\b"))
        {
            var token = m.Value;
            if (!IsEntitySubject(token))
                continue;
            if (subjects.Any(s => s.Equals(token, StringComparison.OrdinalIgnoreCase)))
                continue;
            if (token.Equals("GmbH", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("AG", StringComparison.OrdinalIgnoreCase))
                continue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Takes entity-like tokens first from the critical tokens, then from capitalized words in the
    /// claim text. Duplicates are dropped case-insensitively and at most eight are kept. An empty
    /// result makes the amount, date and measure checks skip subject binding.
    /// </summary>
    private static List<string> ExtractSubjectTokens(AtomicClaim claim)
    {
        var subjects = new List<string>();
        foreach (var t in claim.CriticalTokens)
        {
            if (!IsEntitySubject(t))
                continue;
            if (!subjects.Contains(t, StringComparer.OrdinalIgnoreCase))
                subjects.Add(t);
        }

        foreach (Match m in Regex.Matches(claim.Text, @"\b[A-ZÄÖÜ][A-Za-zÄÖÜäöüß0-9\-]{2,}\b"))
        {
            var token = m.Value;
            if (!IsEntitySubject(token))
                continue;
            if (!subjects.Contains(token, StringComparer.OrdinalIgnoreCase))
                subjects.Add(token);
        }

        return subjects.Take(8).ToList();
    }

    /// <summary>
    /// A candidate needs three or more characters and must start upper-case or contain a hyphen. It
    /// must not start with a digit or be a noise, role, filler, article or currency token.
    /// Multi-word tokens are judged by their first character and are rejected if they contain a
    /// value or a relation word anywhere.
    /// </summary>
    private static bool IsEntitySubject(string token)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length < 3)
            return false;
        if (IsNoiseCriticalToken(token))
            return false;
        if (IsWeak(token) || IsRoleNoun(token))
            return false;
        if (IsArticleOrPronoun(token))
            return false;
        if (AmountRegex.IsMatch(token) || DateRegex.IsMatch(token) || MeasureRegex.IsMatch(token))
            return false;
        if (RelationHintRegex.IsMatch(token))
            return false;
        if (Regex.IsMatch(token, @"^\d"))
            return false;
        if (token.Equals("EUR", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("USD", StringComparison.OrdinalIgnoreCase))
            return false;
        return char.IsUpper(token[0]) || token.Contains('-') || token.Equals("GmbH", StringComparison.OrdinalIgnoreCase) ||
               token.Equals("AG", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// German articles, a few verbs and prepositions that never become subjects.
    /// </summary>
    private static bool IsArticleOrPronoun(string token) =>
        token.ToLowerInvariant() is "der" or "die" or "das" or "den" or "dem" or "des" or "ein" or "eine"
            or "einer" or "einem" or "einen" or "laut" or "lautet" or "ist" or "sind" or "vom" or "von"
            or "mit" or "bei" or "zum" or "zur";

    /// <summary>
    /// Blank tokens, tokens that begin with an article and whitespace, and role nouns carry no
    /// distinguishing content. They are skipped when counting hits and when choosing subjects.
    /// </summary>
    private static bool IsNoiseCriticalToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return true;
        if (Regex.IsMatch(token, @"^(Der|Die|Das|Ein|Eine)\s+", RegexOptions.IgnoreCase))
            return true;
        if (IsRoleNoun(token))
            return true;
        return false;
    }

    /// <summary>
    /// Document field labels, compared after trimming and lowercasing.
    /// </summary>
    private static bool IsRoleNoun(string token)
    {
        return token.ToLowerInvariant().Trim() is "rechnung" or "rechnungsnummer" or "rechnungsdatum" or "gesamtbetrag"
            or "endbetrag" or "betrag" or "datum" or "kunde" or "material" or "prüfdruck" or "position" or "firma"
            or "lieferadresse" or "angabe" or "dokument";
    }

    /// <summary>
    /// Appends the reason and the ids of all given units. It then hands the same list object to the
    /// decision, so the result carries every entry collected along the way.
    /// </summary>
    private static ClaimAuditDecision Decision(
        AtomicClaim claim, EvidenceVerdict verdict, string reason, IReadOnlyList<SourceUnit> units, List<string> diagnostics)
    {
        diagnostics.Add(reason);
        diagnostics.Add("matched_evidence=" + string.Join(",", units.Select(u => u.Id)));
        return new ClaimAuditDecision(claim.Id, verdict, reason, false,
            units.Select(u => u.Id).ToList(), diagnostics);
    }

    /// <summary>
    /// Looks for a negation word up to 40 characters before the token, or 'nicht' or 'kein' up to
    /// 20 characters after it. '.' does not cross a newline, so the window stays within one line of
    /// the joined text.
    /// </summary>
    private static bool HasNegatedTokenNear(string evidence, string token)
    {
        var pattern = $@"\b(?:nicht|kein|keine|keinen|ohne)\b.{{0,40}}\b{Regex.Escape(token)}\b|\b{Regex.Escape(token)}\b.{{0,20}}\b(?:nicht|kein)\b";
        return Regex.IsMatch(evidence, pattern, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Tries a plain case-insensitive substring first. It then compares again with spaces and
    /// points removed and commas turned into points, so 'DE 12 34' is found in 'de1234'. The second
    /// pass applies only when the stripped needle has three or more characters.
    /// </summary>
    private static bool ExactOrNormalizedContains(string haystackNorm, string needleNorm)
    {
        if (string.IsNullOrEmpty(needleNorm))
            return false;
        if (haystackNorm.Contains(needleNorm, StringComparison.OrdinalIgnoreCase))
            return true;
        var n = needleNorm.Replace(" ", "").Replace(".", "").Replace(",", ".");
        var h = haystackNorm.Replace(" ", "").Replace(".", "").Replace(",", ".");
        return n.Length >= 3 && h.Contains(n, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares by value: the token and every regex match in the haystack are normalized and tested
    /// for equality. Tokens that are neither amount nor date give false.
    /// </summary>
    private static bool ContainsNormalizedAmountOrDate(string haystack, string token)
    {
        if (AmountRegex.IsMatch(token))
        {
            var na = NormalizeAmount(token);
            return AmountRegex.Matches(haystack).Select(m => NormalizeAmount(m.Value)).Any(a => a == na);
        }
        if (DateRegex.IsMatch(token))
        {
            var nd = NormalizeDate(token);
            return DateRegex.Matches(haystack).Select(m => NormalizeDate(m.Value)).Any(d => d == nd);
        }
        return false;
    }

    /// <summary>
    /// True for one word of letters and hyphens that starts upper-case, such as 'Alpha-Beta'. A
    /// space or a digit makes it false.
    /// </summary>
    private static bool LooksLikeProperNameOnly(string token)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length < 2)
            return false;
        return char.IsUpper(token[0]) && token.All(c => char.IsLetter(c) || c is '-' or 'Ä' or 'Ö' or 'Ü' or 'ß' or 'ä' or 'ö' or 'ü');
    }

    /// <summary>
    /// Lowercases the text and collapses whitespace runs to single spaces; null counts as empty.
    /// </summary>
    private static string Normalize(string s) => Regex.Replace((s ?? "").ToLowerInvariant(), @"\s+", " ").Trim();

    /// <summary>
    /// Returns '' when there are no digits, the bare number when no currency is found, and
    /// otherwise 'number|CURRENCY', with € mapped to EUR and $ to USD.
    /// </summary>
    private static string NormalizeAmount(string raw)
    {
        var num = NormalizeAmountNumber(raw);
        if (num.Length == 0)
            return "";
        var currency = Regex.Match(raw, @"EUR|USD|€|\$", RegexOptions.IgnoreCase).Value.ToUpperInvariant();
        if (currency == "€") currency = "EUR";
        if (currency == "$") currency = "USD";
        return string.IsNullOrEmpty(currency) ? num : $"{num}|{currency}";
    }

    /// <summary>
    /// Takes the numeric run of an amount: a dot or space before a group of three digits is a
    /// thousands separator and goes, a decimal comma becomes a point, and trailing zeros of the
    /// decimals go. "1.234,56", "1234,56" and "1234.56" all give "1234.56", "12.50" gives "12.5",
    /// and "1.250" and "1.250,00" both give "1250".
    /// </summary>
    internal static string NormalizeAmountNumber(string raw)
    {
        // Takes the first run that starts and ends with a digit and may hold points, commas and
        // whitespace between, so '1 234,56 €' yields '1 234,56'.
        var digits = Regex.Match(raw, @"\d[\d.,\s]*\d|\d");
        if (!digits.Success)
            return "";
        // A separator goes only when exactly three digits and then a non-digit follow, so '1.2345'
        // keeps its point.
        var number = Regex.Replace(digits.Value, @"[.\s](?=\d{3}(?!\d))", "").Replace(',', '.');
        // Zeros are trimmed only when a point exists, so '100' stays '100' while '7,0' becomes
        // '7'.
        return number.Contains('.') ? number.TrimEnd('0').TrimEnd('.') : number;
    }

    /// <summary>
    /// Amounts belong together when their currency parts are equal or either one has none. '5|USD'
    /// and '7|EUR' do not, so an amount in another currency never counts as a conflict.
    /// </summary>
    private static bool SameCurrencyFamily(string a, string b)
    {
        var ca = a.Contains('|') ? a.Split('|')[1] : "";
        var cb = b.Contains('|') ? b.Split('|')[1] : "";
        if (string.IsNullOrEmpty(ca) || string.IsNullOrEmpty(cb))
            return true;
        return ca == cb;
    }

    /// <summary>
    /// Tries the listed day-month-year and ISO layouts under the invariant culture, then a
    /// German-culture parse, and returns yyyy-MM-dd text. Anything unparsable comes back trimmed
    /// and lowercased, never null.
    /// </summary>
    private static string? NormalizeDate(string raw)
    {
        var v = raw.Trim();
        string[] formats = ["dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "d.M.yy", "dd.MM.yy"];
        if (DateTime.TryParseExact(v, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (DateTime.TryParse(v, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return v.ToLowerInvariant();
    }

    /// <summary>
    /// Measures and plain numbers follow the amount number rules, so '5,0' and '5' compare equal.
    /// </summary>
    private static string NormalizeNumber(string raw) => NormalizeAmountNumber(raw);

    /// <summary>
    /// Filler words and generic verbs kept out of content tokens, name hints and subjects.
    /// </summary>
    private static bool IsWeak(string token) =>
        token.ToLowerInvariant() is "dass" or "diese" or "dieser" or "wurde" or "werden" or "nicht" or "auch" or "oder" or "sowie" or "durch" or "nach" or "laut" or "beträgt" or "dokument" or "angabe" or "gesamte" or "gesamt" or "zahlt" or "hat" or "liegt" or "bestätigt" or "lieferung" or "wirkt" or "stimmig" or "vollständig" or "zusammenfassung";

    /// <summary>
    /// An amount needs a currency after the number. The first form allows three-digit groups split
    /// by points or spaces and optional two decimals. The second allows any digit run but requires
    /// two decimals, so an ungrouped whole number over three digits matches neither form.
    /// </summary>
    private static readonly Regex AmountRegex = new(@"\b\d{1,3}(?:[.\s]\d{3})*(?:[,.]\d{2})?\s*(?:EUR|USD|€|\$)(?!\w)|\b\d+[,.]\d{2}\s*(?:EUR|USD|€)(?!\w)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// A digit run with at most one decimal part; used only to compare number sets in the token
    /// check.
    /// </summary>
    private static readonly Regex NumberRegex = new(@"\b\d+(?:[.,]\d+)?\b", RegexOptions.Compiled);
    /// <summary>
    /// Day, month and year split by points, slashes or hyphens with a two- to four-digit year, or
    /// an ISO date.
    /// </summary>
    private static readonly Regex DateRegex = new(@"\b(?:\d{1,2}[./-]\d{1,2}[./-]\d{2,4}|\d{4}-\d{2}-\d{2})\b", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the number and group 2 the unit. The lookahead keeps a unit such as 'm' from
    /// matching the start of a longer word.
    /// </summary>
    private static readonly Regex MeasureRegex = new(@"\b(\d+(?:[.,]\d+)?)\s*(mm|cm|m²|m|km|kg|g|bar|°C|%|m3)(?!\w)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Unlike the pattern in HasNegatedTokenNear, this list also holds 'niemals'.
    /// </summary>
    private static readonly Regex NegationInEvidenceRegex = new(@"\b(nicht|kein|keine|keinen|ohne|niemals)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Relation verbs and prepositions. A claim needs one for general support, and a token
    /// containing one is never taken as a subject.
    /// </summary>
    private static readonly Regex RelationHintRegex = new(@"\b(beträgt|lautet|zahlt|hat|liegt|ist|vom|für|an|von|mit|gegen|gemäß|gemäß)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
