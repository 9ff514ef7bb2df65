/*
 * Table-driven checks of the rules the provider keeps. They cover which exceptions count as
 * configuration errors, and when a reply is dropped: on a refusal, a content filter, a length
 * cutoff, or a reply with no JSON object. They also cover how the provider's display name is
 * chosen, when the schema and the strict flag are sent, and how transcripts behave per format. The
 * last group covers failed or cancelled chats, a transcript directory that cannot be written, and
 * when README.txt is rewritten. Each test starts a fresh host through TestHost.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.AI;

namespace RenleTra.Optimizely.ContentSeeder.AI.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// This carries its status as an int property, not on HttpRequestException, so the classifier
    /// must find a status on other exception types too.
    /// </summary>
    private sealed class IntStatusException(int statusCode, Exception? inner = null) : Exception("provider error", inner)
    {
        public int StatusCode { get; } = statusCode;
    }

    /// <summary>
    /// This carries a nullable HttpStatusCode property; the table expects Forbidden read from it to
    /// count as a configuration error.
    /// </summary>
    private sealed class EnumStatusException(HttpStatusCode? status) : Exception("provider error")
    {
        public HttpStatusCode? Status { get; } = status;
    }

    private static HttpRequestException Http(HttpStatusCode status, string message = "failed") => new(message, null, status);

    /// <summary>
    /// The expected results, row by row: 400 and 404 count, 405 does not. A 429 counts only when
    /// its message speaks of quota, credit balance or billing; "try again in 20s" does not. A
    /// refused connection inside counts, but no status at all does not. A 401 wrapped in
    /// InvalidOperationException counts. An outer 500 with an inner 401 does not, so the outer
    /// status decides.
    /// </summary>
    public static TheoryData<Exception, bool> Failures => new()
    {
        { Http(HttpStatusCode.BadRequest), true },
        { Http(HttpStatusCode.NotFound), true },
        { Http(HttpStatusCode.MethodNotAllowed), false },
        { Http(HttpStatusCode.TooManyRequests, "Rate limit reached, try again in 20s"), false },
        { Http(HttpStatusCode.TooManyRequests, "You exceeded your current quota (insufficient_quota)"), true },
        { Http(HttpStatusCode.TooManyRequests, "Your credit balance is too low"), true },
        { Http(HttpStatusCode.TooManyRequests, "Check your plan and billing details"), true },
        { new HttpRequestException("Connection refused", new SocketException((int)SocketError.ConnectionRefused)), true },
        { new HttpRequestException("no status"), false },
        { new IntStatusException(401), true },
        { new EnumStatusException(HttpStatusCode.Forbidden), true },
        { new InvalidOperationException("wrapper", Http(HttpStatusCode.Unauthorized)), true },
        { new IntStatusException(500, Http(HttpStatusCode.Unauthorized)), false },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void Only_author_fixable_failures_are_configuration_errors(Exception exception, bool expected)
        => Assert.Equal(expected, ChatClientErrorClassifier.IsConfigurationError(exception));

    /// <summary>
    /// The reply body is a valid JSON object, so the null can only come from the finish reason or
    /// from the REFUSAL error content. The test never sets the 16000 in the length warning, so it
    /// comes from the options' default.
    /// </summary>
    [Theory]
    [InlineData("content_filter", "declined to write ArticlePage")]
    [InlineData("refusal", "declined to write ArticlePage")]
    [InlineData("length", "hit the 16000-token limit writing ArticlePage")]
    public async Task A_refused_or_truncated_reply_gives_null_with_a_warning(string how, string warning)
    {
        var message = new ChatMessage(ChatRole.Assistant, """{"Heading":"x"}""");
        if (how == "refusal")
        {
            // A refusal is marked by error content in the message while the finish reason stays
            // Stop.
            message.Contents.Add(new ErrorContent("I can't write that.") { ErrorCode = "REFUSAL" });
        }
        var client = new FakeChatClient(() => new ChatResponse(message)
        {
            FinishReason = how == "refusal" ? ChatFinishReason.Stop : new ChatFinishReason(how),
        });
        var logs = new LogLines();

        Assert.Null(await (await TestHost.ProviderAsync(client, logs: logs)).GenerateAsync(TestHost.Request, default));
        Assert.Contains(logs.Lines, l => l.StartsWith("Warning:") && l.Contains(warning));
    }

    /// <summary>
    /// The name is chosen in order: a non-blank DisplayName, then the client's metadata name mapped
    /// to a label, then "AI". The rows show a blank " " falling through, "az.ai.openai" becoming
    /// "Azure OpenAI" and "MistralAI" becoming "Mistralai". The content_filter finish makes the
    /// provider log a warning that shows the name.
    /// </summary>
    [Theory]
    [InlineData("Local", "openai", "Local")]
    [InlineData(" ", "az.ai.openai", "Azure OpenAI")]
    [InlineData(null, "MistralAI", "Mistralai")]
    [InlineData(null, null, "AI")]
    public async Task The_provider_name_comes_from_the_options_then_the_clients_metadata(string? displayName, string? reported, string expected)
    {
        var client = FakeChatClient.Replying("{}", ChatFinishReason.ContentFilter, reported);
        var logs = new LogLines();

        await (await TestHost.ProviderAsync(client, o => o.DisplayName = displayName, logs)).GenerateAsync(TestHost.Request, default);

        Assert.Contains($"Warning: {expected} declined to write ArticlePage (content filter).", logs.Lines);
    }

    /// <summary>
    /// The object is cut out of surrounding prose. Whitespace gives null, and so does "[1, 2]",
    /// because AiContentGenerationProvider keeps only a reply whose root is a JSON object.
    /// </summary>
    [Theory]
    [InlineData("""Here you go: {"Heading":"x"} Done.""", """{"Heading":"x"}""")]
    [InlineData(" ", null)]
    [InlineData("[1, 2]", null)]
    public async Task Only_the_json_object_in_a_reply_is_returned(string reply, string? expected)
        => Assert.Equal(expected, await (await TestHost.ProviderAsync(FakeChatClient.Replying(reply))).GenerateAsync(TestHost.Request, default));

    /// <summary>
    /// ResponseFormat is always JSON. The schema is attached only with UseJsonSchema, and "strict"
    /// is added only when both flags are on: the row (false, true) sends neither.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true)]
    [InlineData(true, false, true, false)]
    [InlineData(false, true, false, false)]
    public async Task The_schema_is_sent_as_structured_output_and_strict_only_when_both_flags_are_on(
        bool useSchema, bool strictSchema, bool schemaSent, bool strictSent)
    {
        var client = FakeChatClient.Replying("{}");
        var provider = await TestHost.ProviderAsync(client, o => { o.UseJsonSchema = useSchema; o.StrictJsonSchema = strictSchema; });

        await provider.GenerateAsync(TestHost.Request, default);

        var format = Assert.IsType<ChatResponseFormatJson>(client.LastOptions?.ResponseFormat);
        Assert.Equal(schemaSent, format.Schema is not null);
        Assert.Equal(strictSent, client.LastOptions?.AdditionalProperties?.ContainsKey("strict") == true);
    }

    /// <summary>
    /// The chosen format writes only its own day file, while README.txt is written either way.
    /// </summary>
    [Theory]
    [InlineData(ChatTranscriptFormat.Json, ".jsonl", ".txt")]
    [InlineData(ChatTranscriptFormat.Text, ".txt", ".jsonl")]
    public async Task A_transcript_format_writes_its_own_file_only(ChatTranscriptFormat format, string written, string skipped)
    {
        var directory = TestHost.TempDirectory();
        await (await TestHost.ProviderAsync(FakeChatClient.Replying("{}"), TestHost.Transcripts(directory, format)))
            .GenerateAsync(TestHost.Request, default);

        var stem = Path.Combine(directory, $"content-seeder-chats-{DateTimeOffset.Now:yyyy-MM-dd}");
        Assert.True(File.Exists(stem + written));
        Assert.False(File.Exists(stem + skipped));
        Assert.True(File.Exists(Path.Combine(directory, "README.txt")));
    }

    /// <summary>
    /// A 500 and a cancellation are not configuration errors, so AiContentGenerationProvider does
    /// not catch them and they reach the caller.
    /// </summary>
    public static TheoryData<Exception, string> ChatFailures => new()
    {
        { Http(HttpStatusCode.InternalServerError, "Server error"), "\"outcome\":\"Failed\"" },
        { new OperationCanceledException("Stopped"), "\"outcome\":\"Cancelled\"" },
    };

    [Theory]
    [MemberData(nameof(ChatFailures))]
    public async Task A_failed_or_cancelled_chat_is_recorded_and_still_reaches_the_caller(Exception failure, string outcome)
    {
        var directory = TestHost.TempDirectory();
        var provider = await TestHost.ProviderAsync(new FakeChatClient(() => throw failure), TestHost.Transcripts(directory, ChatTranscriptFormat.Json));

        // Assert.Same requires the very exception instance thrown by the client, not a wrapper.
        Assert.Same(failure, await Assert.ThrowsAnyAsync<Exception>(() => provider.GenerateAsync(TestHost.Request, default)));
        var json = await File.ReadAllTextAsync(Path.Combine(directory, $"content-seeder-chats-{DateTimeOffset.Now:yyyy-MM-dd}.jsonl"));
        Assert.Contains(outcome, json);
        // The transcript's error field holds the exception's type name and message, e.g.
        // "HttpRequestException: Server error".
        Assert.Contains($"\"error\":\"{failure.GetType().Name}: {failure.Message}\"", json);
    }

    [Fact]
    public async Task A_transcript_that_cannot_be_written_is_logged_and_the_reply_still_returned()
    {
        // GetTempFileName creates a file, so using its path as the transcript Directory makes
        // writing there fail.
        var file = Path.GetTempFileName();
        var logs = new LogLines();
        var provider = await TestHost.ProviderAsync(
            FakeChatClient.Replying("""{"Heading":"x"}"""), TestHost.Transcripts(file, ChatTranscriptFormat.Both), logs);

        Assert.Equal("""{"Heading":"x"}""", await provider.GenerateAsync(TestHost.Request, default));
        Assert.Contains($"Warning: Could not write the AI chat transcript to {file}.", logs.Lines);
    }

    /// <summary>
    /// README.txt is rewritten only when a day file is created. The second call finds the day files
    /// present and leaves "stale" in place. Deleting the .txt day file makes the third call create
    /// it anew, which rewrites the readme.
    /// </summary>
    [Fact]
    public async Task The_readme_is_rewritten_only_when_a_days_file_is_new()
    {
        var directory = TestHost.TempDirectory();
        var provider = await TestHost.ProviderAsync(FakeChatClient.Replying("{}"), TestHost.Transcripts(directory, ChatTranscriptFormat.Both));
        var readme = Path.Combine(directory, "README.txt");
        await provider.GenerateAsync(TestHost.Request, default);

        await File.WriteAllTextAsync(readme, "stale");
        await provider.GenerateAsync(TestHost.Request, default);
        Assert.Equal("stale", await File.ReadAllTextAsync(readme));

        File.Delete(Path.Combine(directory, $"content-seeder-chats-{DateTimeOffset.Now:yyyy-MM-dd}.txt"));
        await provider.GenerateAsync(TestHost.Request, default);
        Assert.StartsWith("CONTENT SEEDER - AI CHAT TRANSCRIPTS", await File.ReadAllTextAsync(readme));
    }
}
