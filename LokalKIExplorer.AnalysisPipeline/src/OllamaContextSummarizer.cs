/*
 * Shortens text by sending it to an Ollama chat endpoint and returns the model's reply. A German
 * system instruction asks for at most maxChars characters and for the critical tokens to be kept
 * word for word. The user message carries the text. The trimmed reply content is then cut to
 * maxChars. All instances share one static HttpClient, and each instance resolves its chat URI
 * once in the constructor. Transport errors, error statuses, malformed JSON, missing fields and
 * internal timeouts all give null, but cancellation by the caller propagates.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace LokalKIExplorer.AnalysisPipeline;

/// <summary>
/// Summarizer that asks an Ollama chat model (POST /api/chat, not streamed) to shorten the text;
/// an unreachable server, an error status or an empty or unreadable reply gives null.
/// </summary>
public sealed class OllamaContextSummarizer : IContextSummarizer
{
    /// <summary>
    /// Shared by every instance and call. Its default timeout shows up as an
    /// OperationCanceledException while the caller's token is still uncancelled, which the catch
    /// filter turns into null.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly Uri _chatUri;
    private readonly string _model;

    public OllamaContextSummarizer(Uri endpoint, string model)
    {
        _chatUri = new Uri(endpoint, "api/chat");
        _model = model;
    }

    public async Task<string?> SummarizeAsync(
        string text,
        IReadOnlyList<string> criticalTokens,
        int maxChars,
        CancellationToken cancellationToken = default)
    {
        // Checked before the maxChars test, so a cancelled token throws even when no request would
        // be sent.
        cancellationToken.ThrowIfCancellationRequested();
        // An empty string here means nothing may be kept, which differs from null, the failure
        // result.
        if (maxChars <= 0)
            return string.Empty;

        // A null token list becomes an empty join, so the instruction still reads well with no
        // tokens.
        var instruction = $"Kürze den Text des Nutzers auf höchstens {maxChars} Zeichen. " +
                          $"Übernimm diese Angaben wörtlich: {string.Join("; ", criticalTokens ?? Array.Empty<string>())}. " +
                          "Antworte nur mit dem gekürzten Text.";
        // With stream set to false the server returns a single JSON object, which the code reads
        // whole below.
        var request = new
        {
            model = _model,
            stream = false,
            messages = new[]
            {
                new { role = "system", content = instruction },
                new { role = "user", content = text ?? string.Empty },
            },
        };

        try
        {
            using var response = await Http.PostAsJsonAsync(_chatUri, request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // A missing property throws KeyNotFoundException, and a non-object or non-string value
            // throws InvalidOperationException. Both are caught below.
            var content = doc.RootElement.GetProperty("message").GetProperty("content").GetString()?.Trim();
            if (string.IsNullOrEmpty(content))
                return null;
            // A reply over the limit is cut hard. With maxChars 100 and a 130-character reply, the
            // first 100 characters are returned, even mid-word or through a critical token.
            return content.Length <= maxChars ? content : content[..maxChars];
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException
                                   || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Caller cancellation is excluded by the filter and rethrows; only cancellations from
            // inside the client end here.
            return null;
        }
    }
}
