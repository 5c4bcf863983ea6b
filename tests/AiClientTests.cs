/*
 * Tests of AiClient's direct and relay paths, through a handler that records the request and
 * answers with what the test gives, so nothing leaves this machine.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace BrilaVel;

/// <summary>
/// Each test builds an AiClient over an HttpClient whose handler captures the outgoing request and
/// its parsed JSON body, then checks either the URL, header and body the client produced or the
/// AiClientException it raised. Passing a relay Uri to the constructor selects the relay path,
/// while passing none or null keeps the direct path. Messages are matched by prefix, so the tests
/// fix only their opening words.
/// </summary>
public class AiClientTests
{
    private const string Key = "AIzaTestKey_1";
    private static readonly Uri Relay = new("https://relay.test/v1/chat");

    private sealed class RecordingHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }
        public JsonElement Sent { get; private set; }
        public Action? OnSend { get; init; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // The body is read before OnSend runs, so Sent is filled even in the cancellation
            // test, where OnSend cancels the token.
            Sent = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement;
            OnSend?.Invoke();
            // Checking the token after OnSend lets a test cancel in the middle of a send and see
            // OperationCanceledException come out of SendPromptAsync.
            cancellationToken.ThrowIfCancellationRequested();
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    /// <summary>
    /// The triple-dollar raw string makes triple braces the interpolation holes, so single braces
    /// stay literal JSON; parts is inserted as a raw JSON array.
    /// </summary>
    private static string Answer(string finishReason, string parts) =>
        $$$"""{"candidates":[{"finishReason":"{{{finishReason}}}","content":{"parts":{{{parts}}}}}]}""";

    /// <summary>
    /// Turns alternate user and assistant, starting with user, and each is exactly length
    /// characters: the index digits padded with x, so Turns(3, 4) gives "0xxx", "1xxx", "2xxx". The
    /// distinct prefixes let a test tell which turns survived trimming.
    /// </summary>
    private static ChatMessage[] Turns(int count, int length) =>
        [.. Enumerable.Range(0, count).Select(i => new ChatMessage(i % 2 == 0 ? "user" : "assistant", i + new string('x', length - i.ToString().Length)))];

    [Theory]
    [InlineData(PromptMode.Code, "Zwróć sam kod")]
    [InlineData(PromptMode.General, "Odpowiedz jasno")]
    public async Task DirectModeSendsTheConversationAndJoinsTheAnswer(PromptMode mode, string instruction)
    {
        // The part flagged as thought must be dropped and the remaining parts joined with no
        // separator, which gives "Jest dobrze.".
        var handler = new RecordingHandler(HttpStatusCode.OK,
            Answer("STOP", """[{"text":"Jest "},{"text":"ukryte","thought":true},{"text":"dobrze."}]"""));
        using var client = new AiClient(new HttpClient(handler));

        var answer = await client.SendPromptAsync("trzecie", Key, "gemini-test-1.0", mode, default,
            [new("user", "pierwsze"), new("assistant", "drugie")]);

        Assert.Equal("Jest dobrze.", answer);
        Assert.Equal("https://generativelanguage.googleapis.com/v1beta/models/gemini-test-1.0:generateContent",
            handler.Request!.RequestUri!.ToString());
        Assert.Equal(Key, Assert.Single(handler.Request.Headers.GetValues("x-goog-api-key")));
        // Only the start is compared, because the system instruction continues past these opening
        // words.
        Assert.StartsWith(instruction, handler.Sent.GetProperty("systemInstruction").GetProperty("parts")[0].GetProperty("text").GetString());
        // The history's assistant role must be sent as "model", and the new prompt must come last.
        Assert.Equal(["user:pierwsze", "model:drugie", "user:trzecie"], handler.Sent.GetProperty("contents").EnumerateArray()
            .Select(turn => turn.GetProperty("role").GetString() + ":" + turn.GetProperty("parts")[0].GetProperty("text").GetString()));
    }

    [Theory]
    [InlineData("", "pytanie", "W ustawieniach brakuje klucza")]
    [InlineData(Key, " ", "Sprawdź nazwę modelu")]
    public async Task DirectModeRefusesBadInputWithoutSending(string key, string prompt, string message)
    {
        // The handler would answer successfully, so any exception here comes from the client's own
        // checks, and a null Request proves nothing was sent.
        var handler = new RecordingHandler(HttpStatusCode.OK, Answer("STOP", """[{"text":"x"}]"""));
        using var client = new AiClient(new HttpClient(handler));

        var exception = await Assert.ThrowsAsync<AiClientException>(() =>
            client.SendPromptAsync(prompt, key, AiClient.DefaultModel, PromptMode.Code));

        Assert.StartsWith(message, exception.Message);
        Assert.Null(handler.Request);
    }

    /// <summary>
    /// The MAX_TOKENS case returns 200, so an unfinished candidate must fail even when the HTTP
    /// status is success.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, """{"error":{"details":[{"reason":"API_KEY_INVALID"}]}}""", "Google odrzucił klucz")]
    [InlineData(HttpStatusCode.NotFound, "{}", "Model Gemini jest niedostępny")]
    [InlineData(HttpStatusCode.OK, """{"candidates":[{"finishReason":"MAX_TOKENS","content":{"parts":[{"text":"ucięte"}]}}]}""", "Gemini nie ukończył odpowiedzi")]
    public async Task DirectModeMapsFailuresToMessages(HttpStatusCode status, string body, string message)
    {
        using var client = new AiClient(new HttpClient(new RecordingHandler(status, body)));

        var exception = await Assert.ThrowsAsync<AiClientException>(() =>
            client.SendPromptAsync("pytanie", Key, AiClient.DefaultModel, PromptMode.Code));

        Assert.StartsWith(message, exception.Message);
    }

    /// <summary>
    /// Kept is how many of the oldest-first history turns should remain beside a 5,000-character
    /// prompt: 16 turns of 100 keep 12, 4 of 10,000 keep 2, and 3 of 28,000 keep none, leaving only
    /// the prompt.
    /// </summary>
    [Theory]
    [InlineData(PromptMode.Code, "code", 16, 100, 12)]
    [InlineData(PromptMode.General, "general", 4, 10_000, 2)]
    [InlineData(PromptMode.General, "general", 3, 28_000, 0)]
    public async Task RelayModeSendsModeAndTrimmedTurnsWithoutKey(PromptMode mode, string modeName, int count, int length, int kept)
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, """{"text":"Odpowiedź"}""");
        using var client = new AiClient(new HttpClient(handler), Relay);
        var history = Turns(count, length);

        // The key and model are empty, because the relay path must not need them.
        var answer = await client.SendPromptAsync(new string('p', 5_000), "", "", mode, default, history);

        Assert.Equal("Odpowiedź", answer);
        Assert.Equal(Relay, handler.Request!.RequestUri);
        Assert.False(handler.Request.Headers.Contains("x-goog-api-key"));
        Assert.Equal(modeName, handler.Sent.GetProperty("mode").GetString());
        var sent = handler.Sent.GetProperty("turns").EnumerateArray()
            .Select(turn => turn.GetProperty("content").GetString()!).ToArray();
        // Trimming drops the oldest turns first: with 16 turns and 12 kept, Skip(4) leaves turns 4
        // through 15, and the prompt follows them.
        Assert.Equal([.. history.Skip(count - kept).Select(turn => turn.Content), new string('p', 5_000)], sent);
    }

    /// <summary>
    /// The 502 body is HTML rather than JSON, so the relay's reply must be reported without being
    /// parsed.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, """{"error":"daily_limit"}""", "Wspólny dzienny limit")]
    [InlineData(HttpStatusCode.BadGateway, "<html>Bad gateway</html>", "Wspólny serwer czatu zwrócił nieprawidłową odpowiedź")]
    public async Task RelayModeMapsFailuresToMessages(HttpStatusCode status, string body, string message)
    {
        using var client = new AiClient(new HttpClient(new RecordingHandler(status, body)), Relay);

        var exception = await Assert.ThrowsAsync<AiClientException>(() =>
            client.SendPromptAsync("pytanie", "", "", PromptMode.General));

        Assert.StartsWith(message, exception.Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CallerCancellationPassesThrough(bool throughRelay)
    {
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled from inside the send, after the request is built and recorded.
        var handler = new RecordingHandler(HttpStatusCode.OK, """{"text":"x"}""") { OnSend = cancellation.Cancel };
        using var client = new AiClient(new HttpClient(handler), throughRelay ? Relay : null);

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException; the point is
        // that cancellation comes out as itself and not as an AiClientException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            client.SendPromptAsync("pytanie", Key, AiClient.DefaultModel, PromptMode.Code, cancellation.Token));
    }
}
