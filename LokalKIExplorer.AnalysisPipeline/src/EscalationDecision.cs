/*
 * Records whether a model escalation happened; None builds the non-escalated case with no target
 * and no reasons.
 */
using System;
using System.Collections.Generic;

namespace LokalKIExplorer.AnalysisPipeline;

public sealed record EscalationDecision(
    bool Escalated,
    string FromModel,
    string? ToModel,
    IReadOnlyList<string> ReasonCodes)
{
    public static EscalationDecision None(string fromModel) =>
        new(false, fromModel, null, Array.Empty<string>());
}
