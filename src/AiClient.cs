/*
 * Sends a chat prompt to Gemini in one of two ways and returns the answer text. If the assembly
 * carries a valid HTTPS gateway address, every request goes to that relay. Otherwise the request
 * goes straight to the Gemini REST endpoint, using the caller's key and model. Both paths add the
 * new prompt after the earlier turns and choose instructions by PromptMode. Both turn network,
 * timeout, HTTP and JSON failures into AiClientException with a message for the user, while
 * cancellation by the caller passes through unchanged.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;

namespace BrilaVel;

public sealed record ChatMessage(string Role, string Content);

public sealed class AiClientException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class AiClient : IDisposable
{
    internal const string DefaultModel = "gemini-3.5-flash-lite";
    private const string ApiRoot = "https://generativelanguage.googleapis.com/v1beta/models/";
    /// <summary>
    /// Owned by this instance and disposed with it, including a client handed in through the
    /// internal constructor.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// When non-null, this address overrides the direct path in every SendPromptAsync call.
    /// </summary>
    private readonly Uri? _gateway;

    /// <summary>
    /// Redirects are not followed, so a 3xx reply arrives as a non-success status and is reported
    /// as an error.
    /// </summary>
    public AiClient() : this(new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }), ReadGateway())
    {
    }

    internal AiClient(HttpClient httpClient, Uri? gateway = null)
    {
        _httpClient = httpClient;
        _gateway = gateway;
        // When this timeout expires, the resulting OperationCanceledException is not from the
        // caller's token, so the exception filters below report it as a timeout.
        _httpClient.Timeout = TimeSpan.FromSeconds(60);
    }

    internal bool UsesSharedGateway => _gateway is not null;

    private static Uri? ReadGateway()
    {
        // The address comes from the assembly's own metadata, so a build without the
        // "BrilaVelGateway" entry runs in direct mode.
        var value = typeof(AiClient).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "BrilaVelGateway")?.Value;
        return Uri.TryCreate(value, UriKind.Absolute, out var root) && root.Scheme == Uri.UriSchemeHttps
            ? new Uri(root, "/v1/chat")
            : null;
    }

    public async Task<string> SendPromptAsync(
        string prompt,
        string apiKey,
        string model,
        PromptMode mode,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ChatMessage>? history = null)
    {
        // The gateway takes precedence, and in that case apiKey and model are never checked or
        // sent.
        if (_gateway is not null) return await SendThroughGatewayAsync(prompt, mode, history, cancellationToken).ConfigureAwait(false);
        if (!IsGeminiKey(apiKey)) throw new AiClientException("W ustawieniach brakuje klucza Google Gemini.");
        if (!IsGeminiModel(model) || string.IsNullOrWhiteSpace(prompt)) throw new AiClientException("Sprawdź nazwę modelu Gemini oraz treść pytania.");

        // The history is copied, so the caller's list is never changed, and the new prompt is
        // always the last turn.
        var turns = new List<ChatMessage>(history ?? []) { new("user", prompt) };
        // IsGeminiModel has already limited the model to ASCII letters, digits, '-' and '.', so
        // only those characters reach the URL path.
        using var request = new HttpRequestMessage(HttpMethod.Post, ApiRoot + model + ":generateContent");
        request.Headers.Add("x-goog-api-key", apiKey);
        request.Content = System.Net.Http.Json.JsonContent.Create(new
        {
            systemInstruction = new
            {
                parts = new[]
                {
                    new
                    {
                        // Code mode asks for bare source without Markdown fences, and any other
                        // mode asks for a plain answer.
                        text = mode == PromptMode.Code
                            ? "Zwróć sam kod źródłowy, bez znaczników Markdown i bez objaśnień poza kodem. Zachowaj wcięcia."
                            : "Odpowiedz jasno i rzeczowo w języku pytania użytkownika."
                    }
                }
            },
            contents = turns.Select(turn => new
            {
                role = turn.Role == "assistant" ? "model" : "user",
                parts = new[] { new { text = turn.Content } }
            })
        });

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read even on failure because ReadError inspects it for key-error
            // markers.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new AiClientException(ReadError(response.StatusCode, body));
            return ReadAnswer(body);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new AiClientException("Gemini nie odpowiedział w wyznaczonym czasie.", exception);
        }
        catch (HttpRequestException exception)
        {
            throw new AiClientException("Nie udało się połączyć z Gemini. Sprawdź internet.", exception);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new AiClientException("Gemini zwrócił nieprawidłową odpowiedź.", exception);
        }
    }

    private async Task<string> SendThroughGatewayAsync(
        string prompt,
        PromptMode mode,
        IReadOnlyList<ChatMessage>? history,
        CancellationToken cancellationToken)
    {
        // The prompt alone must not exceed 32000 characters, even before any history is counted.
        if (string.IsNullOrWhiteSpace(prompt) || prompt.Length > 32000)
            throw new AiClientException("Wpisz pytanie o długości do 32 000 znaków.");
        var turns = new List<ChatMessage>(history ?? []);
        var historyLength = turns.Sum(turn => turn.Content.Length) + prompt.Length;
        // Removes the two oldest turns (or the last one left) on each pass until at most 12 remain
        // and the combined length, prompt included, is at most 32000. For example, 14 turns of 100
        // characters each take one pass and leave 12.
        while (turns.Count > 0 && (turns.Count > 12 || historyLength > 32000))
        {
            var removed = Math.Min(2, turns.Count);
            historyLength -= turns.Take(removed).Sum(turn => turn.Content.Length);
            turns.RemoveRange(0, removed);
        }
        turns.Add(new("user", prompt));
        using var request = new HttpRequestMessage(HttpMethod.Post, _gateway)
        {
            Content = System.Net.Http.Json.JsonContent.Create(new
            {
                mode = mode == PromptMode.Code ? "code" : "general",
                turns
            })
        };
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is parsed before the status is checked, so a non-JSON error body surfaces
            // as the invalid-response JsonException.
            using var result = await System.Text.Json.JsonDocument.ParseAsync(
                await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = ReadString(result.RootElement, "error");
                // An unknown or missing "error" code falls back to the generic server-unavailable
                // message.
                throw new AiClientException(error switch
                {
                    "daily_limit" => "Wspólny dzienny limit został wykorzystany. Spróbuj jutro po północy UTC.",
                    "rate_limit" => "Za dużo zapytań z tej sieci. Spróbuj za minutę.",
                    "provider_limit" => "Gemini zgłosił limit zapytań. Spróbuj później.",
                    "invalid_chat" => "Zapytanie jest za długie lub ma nieprawidłowy format.",
                    "no_answer" => "Gemini nie ukończył odpowiedzi. Skróć lub zmień pytanie.",
                    _ => "Wspólny serwer czatu jest chwilowo niedostępny.",
                });
            }
            var text = ReadString(result.RootElement, "text");
            return string.IsNullOrWhiteSpace(text) ? throw new AiClientException("Serwer zwrócił pustą odpowiedź.") : text;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new AiClientException("Wspólny serwer czatu nie odpowiedział na czas.", exception);
        }
        catch (HttpRequestException exception)
        {
            throw new AiClientException("Nie udało się połączyć ze wspólnym serwerem czatu.", exception);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new AiClientException("Wspólny serwer czatu zwrócił nieprawidłową odpowiedź.", exception);
        }
    }

    /// <summary>
    /// Returns null unless the element is an object whose property holds a JSON string, so wrong
    /// shapes never throw here.
    /// </summary>
    private static string? ReadString(System.Text.Json.JsonElement element, string property) =>
        element.ValueKind == System.Text.Json.JsonValueKind.Object &&
        element.TryGetProperty(property, out var value) &&
        value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A key must start with "AQ." or "AIza" and contain only ASCII letters, digits, '-', '.' or
    /// '_'. An empty key fails the prefix test.
    /// </summary>
    internal static bool IsGeminiKey(string key) =>
        (key.StartsWith("AQ.", StringComparison.Ordinal) || key.StartsWith("AIza", StringComparison.Ordinal)) &&
        key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Only names starting with "gemini-" and made of ASCII letters, digits, '-' and '.' pass.
    /// </summary>
    internal static bool IsGeminiModel(string model) =>
        model.StartsWith("gemini-", StringComparison.Ordinal) &&
        model.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.');

    private static string ReadAnswer(string body)
    {
        using var document = System.Text.Json.JsonDocument.Parse(body);
        var root = document.RootElement;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !root.TryGetProperty("candidates", out var candidates) ||
            candidates.ValueKind != System.Text.Json.JsonValueKind.Array ||
            candidates.GetArrayLength() == 0)
            throw new AiClientException("Gemini nie zwrócił odpowiedzi dla tego pytania.");
        // Only the first candidate is used.
        var candidate = candidates[0];
        // Because && binds tighter than ||, a finishReason is rejected only when it is present, is
        // a string and is not "STOP"; a missing finishReason is accepted.
        if (candidate.ValueKind != System.Text.Json.JsonValueKind.Object ||
            candidate.TryGetProperty("finishReason", out var finishReason) &&
            finishReason.ValueKind == System.Text.Json.JsonValueKind.String &&
            finishReason.GetString() != "STOP" ||
            !candidate.TryGetProperty("content", out var contentElement) ||
            contentElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !contentElement.TryGetProperty("parts", out var partsElement) ||
            partsElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new AiClientException("Gemini nie ukończył odpowiedzi. Spróbuj skrócić lub zmienić pytanie.");

        // Text parts are joined in order, and parts marked "thought": true or lacking a string
        // "text" are skipped.
        var text = string.Concat(partsElement.EnumerateArray()
            .Where(part => part.ValueKind == System.Text.Json.JsonValueKind.Object &&
                !(part.TryGetProperty("thought", out var thought) &&
                    thought.ValueKind == System.Text.Json.JsonValueKind.True) &&
                part.TryGetProperty("text", out var value) &&
                value.ValueKind == System.Text.Json.JsonValueKind.String)
            .Select(part => part.GetProperty("text").GetString()));
        return string.IsNullOrWhiteSpace(text) ? throw new AiClientException("Gemini zwrócił pustą odpowiedź.") : text;
    }

    private static string ReadError(HttpStatusCode status, string body)
    {
        // Key markers in the body win over the status code, so a 400 containing API_KEY_INVALID
        // gives the key message rather than the bad-request message.
        if (body.Contains("API_KEY_INVALID", StringComparison.Ordinal) ||
            body.Contains("API_KEY_SERVICE_BLOCKED", StringComparison.Ordinal))
            return "Google odrzucił klucz Gemini. Sprawdź jego stan w Google AI Studio.";
        return status switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                "Google odrzucił dostęp. Sprawdź klucz i jego uprawnienia w Google AI Studio.",
            HttpStatusCode.NotFound => "Model Gemini jest niedostępny. Zmień model w ustawieniach.",
            HttpStatusCode.TooManyRequests => "Gemini zgłosił przekroczenie limitu zapytań lub środków (HTTP 429).",
            HttpStatusCode.BadRequest => "Gemini odrzucił zapytanie. Sprawdź wybrany model i treść pytania.",
            _ => $"Gemini zwrócił błąd HTTP {(int)status}."
        };
    }

    public void Dispose() => _httpClient.Dispose();
}
