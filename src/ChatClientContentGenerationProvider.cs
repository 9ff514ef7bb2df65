/*
 * Sends one content-writing request to the injected IChatClient and returns the text of the JSON
 * object the model wrote, or null when there is nothing usable. Chat options come from
 * ChatClientProviderOptions: the request's schema as structured output or plain JSON mode, plus
 * model, token limit and reasoning effort. A refusal or a reply cut off at the token limit is
 * logged as a warning and gives null. An exception is noted and rethrown, and the base class can
 * ask IsConfigurationError about it. Whatever the outcome, the finally block hands the chat to the
 * transcript writer when one exists.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Providers.Ai;

namespace RenleTra.Optimizely.ContentSeeder.AI;

/// <summary>
/// Content seeder text generation against any Microsoft.Extensions.AI <see cref="IChatClient"/>.
/// It asks the model for a JSON object shaped by a structured-output schema and returns it for
/// <see cref="AiContentGenerationProvider"/> to validate and apply.
/// </summary>
public sealed class ChatClientContentGenerationProvider(
    [FromKeyedServices(ChatClientContentGenerationProvider.ClientKey)] IChatClient client,
    IOptions<ChatClientProviderOptions> options,
    ILogger<ChatClientContentGenerationProvider> logger) : AiContentGenerationProvider(logger)
{
    /// <summary>The key to register the seeder's own IChatClient under in the service collection.</summary>
    public const string ClientKey = "RenleTra.Optimizely.ContentSeeder.AI";

    private readonly IChatClient _client = client;
    private readonly IOptions<ChatClientProviderOptions> _options = options;
    private readonly ILogger<ChatClientContentGenerationProvider> _logger = logger;

    /// <summary>
    /// Cache for ProviderName, filled on first read; the log messages and the transcript entries
    /// both read it.
    /// </summary>
    private string? _providerName;
    /// <summary>
    /// Built once at construction from the transcript options; when Create gives null,
    /// GenerateJsonAsync skips the transcript step entirely.
    /// </summary>
    private readonly ChatTranscriptWriter? _transcript = ChatTranscriptWriter.Create(options.Value.Transcripts, logger);

    /// <summary>
    /// The model provider's name, for example "OpenAI" or "Azure OpenAI". A configured
    /// <see cref="ChatClientProviderOptions.DisplayName"/> wins; otherwise the name the client
    /// reports in its metadata is used, and if the client does not report one, "AI".
    /// </summary>
    protected override string ProviderName => _providerName ??= ResolveProviderName();

    private string ResolveProviderName()
    {
        // A whitespace-only DisplayName counts as unset, so it falls through to the client's
        // metadata.
        if (!string.IsNullOrWhiteSpace(_options.Value.DisplayName))
        {
            return _options.Value.DisplayName;
        }

        var reported = _client.GetService<ChatClientMetadata>()?.ProviderName;
        // A client with no ChatClientMetadata service, or one reporting a blank name, gives "AI".
        // A name outside FriendlyName's table is lower-cased and its first letter capitalised, so
        // "MistralAI" becomes "Mistralai"; the blank check keeps lowered[0] from running on an
        // empty string.
        return string.IsNullOrWhiteSpace(reported) ? "AI" : FriendlyName(reported);
    }

    /// <summary>
    /// Turns the provider's name for itself ("openai", "az.ai.openai") into a proper name.
    /// </summary>
    private static string FriendlyName(string reported) => reported.ToLowerInvariant() switch
    {
        "openai" => "OpenAI",
        "az.ai.openai" or "azure.ai.openai" => "Azure OpenAI",
        "anthropic" => "Claude",
        "ollama" => "Ollama",
        var lowered => char.ToUpperInvariant(lowered[0]) + lowered[1..],
    };

    /// <summary>
    /// The configured model id.
    /// </summary>
    protected override string ModelName => _options.Value.Model;

    /// <summary>
    /// Returns the reply's JSON object text, or null for a refusal, a truncated reply or an empty
    /// one; any exception from the client, cancellation included, reaches the caller after being
    /// recorded.
    /// </summary>
    protected override async Task<string?> GenerateJsonAsync(
        AiContentRequest request,
        CancellationToken ct)
    {
        var config = _options.Value;
        // The schema text is parsed before the try block, so invalid schema JSON throws a
        // JsonException with no chat sent and no transcript written. Clone gives an element that
        // no longer depends on the parsed JsonDocument. A null Effort leaves Reasoning null and
        // the model on its own default.
        var chatOptions = new ChatOptions
        {
            ModelId = config.Model,
            MaxOutputTokens = config.MaxOutputTokens,
            ResponseFormat = config.UseJsonSchema
                ? ChatResponseFormat.ForJsonSchema(
                    JsonDocument.Parse(request.JsonSchema).RootElement.Clone(),
                    schemaName: "content_item")
                : ChatResponseFormat.Json,
            Reasoning = config.Effort is { } effort ? new ReasoningOptions { Effort = effort } : null,
        };

        // Asks the service to enforce the schema rather than only request it.
        if (config.UseJsonSchema && config.StrictJsonSchema)
        {
            chatOptions.AdditionalProperties = new AdditionalPropertiesDictionary { ["strict"] = true };
        }

        ChatMessage[] messages =
        [
            new ChatMessage(ChatRole.System, request.SystemPrompt),
            new ChatMessage(ChatRole.User, request.UserPrompt),
        ];

        // The transcript is written in the finally block so failed and cancelled chats are
        // recorded as well.
        var started = DateTimeOffset.Now;
        // A monotonic timestamp, so DurationSeconds is unaffected by clock changes during the
        // call; the wall-clock start above is what the transcript shows.
        var stopwatch = Stopwatch.GetTimestamp();
        ChatResponse? response = null;
        Exception? failure = null;
        // Every path through try and catch overwrites this before the finally block reads it.
        var outcome = "Failed";
        try
        {
            response = await _client.GetResponseAsync(messages, chatOptions, ct).ConfigureAwait(false);

            // A declined request comes back as a content filter signal or as refusal content
            // rather than as an exception.
            if (IsDeclined(response))
            {
                outcome = "Declined";
                _logger.LogWarning(
                    "{Provider} declined to write {ContentType} (content filter).",
                    ProviderName, request.ContentTypeName);
                // Returning null rather than throwing keeps a refusal out of the catch block, so
                // it is recorded as Declined, not Failed.
                return null;
            }

            // The reply was cut off at the token limit, so the JSON is incomplete. Reported as
            // its own outcome; the remedy is more output tokens.
            if (response.FinishReason == ChatFinishReason.Length)
            {
                outcome = "TokenLimit";
                _logger.LogWarning(
                    "{Provider} hit the {MaxTokens}-token limit writing {ContentType}; raise " +
                    "ChatClientProviderOptions.MaxOutputTokens.",
                    ProviderName, config.MaxOutputTokens, request.ContentTypeName);
                return null;
            }

            outcome = "Completed";
            // The outcome is Completed even when the reply is empty and ExtractJsonObject gives
            // null; checking what comes back is left to the caller.
            return ExtractJsonObject(response.Text);
        }
        catch (Exception exception)
        {
            failure = exception;
            // TaskCanceledException derives from OperationCanceledException, so it is also
            // recorded as Cancelled.
            outcome = exception is OperationCanceledException ? "Cancelled" : "Failed";
            throw;
        }
        finally
        {
            if (_transcript is not null)
            {
                // Values the response did not supply fall back: the model to the configured id,
                // and the reply, finish reason and token counts to null. A failure is stored as
                // type name and message, for example "HttpRequestException: Connection refused".
                await _transcript.WriteAsync(new ChatTranscriptEntry(
                    Timestamp: started,
                    Kind: request.Kind,
                    Provider: ProviderName,
                    Model: response?.ModelId ?? config.Model,
                    ContentType: request.ContentTypeName,
                    Language: request.Language,
                    Outcome: outcome,
                    DurationSeconds: Stopwatch.GetElapsedTime(stopwatch).TotalSeconds,
                    FinishReason: response?.FinishReason?.Value,
                    InputTokens: response?.Usage?.InputTokenCount,
                    OutputTokens: response?.Usage?.OutputTokenCount,
                    SystemPrompt: request.SystemPrompt,
                    UserPrompt: request.UserPrompt,
                    JsonSchema: request.JsonSchema,
                    Response: response?.Text,
                    Error: failure is null ? null : $"{failure.GetType().Name}: {failure.Message}")).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Pulls the JSON object out of a reply. Structured output normally returns bare JSON, but a
    /// provider that does not honour the schema can wrap it in a sentence of explanation, so the
    /// text from the first brace to the last is taken.
    /// </summary>
    private static string? ExtractJsonObject(string? text)
    {
        // A null, empty or whitespace reply gives null rather than text for the caller to parse.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');

        // For 'Here you go: {"a":1} Done.' the slice is {"a":1}. With no opening brace, or no
        // closing brace after it, the whole text is returned unchanged for the caller's JSON
        // validation to judge.
        return start < 0 || end <= start ? text : text[start..(end + 1)];
    }

    private static bool IsDeclined(ChatResponse response)
    {
        if (response.FinishReason is not null
            && response.FinishReason.Equals(ChatFinishReason.ContentFilter))
        {
            return true;
        }

        // Otherwise any ErrorContent in any reply message whose code is "Refusal", in any letter
        // case, marks the request as declined.
        return response.Messages
            .SelectMany(m => m.Contents)
            .OfType<ErrorContent>()
            .Any(c => string.Equals(c.ErrorCode, "Refusal", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Delegates to the shared classifier, which needs no provider SDK.
    /// </summary>
    protected override bool IsConfigurationError(Exception exception)
        => ChatClientErrorClassifier.IsConfigurationError(exception);
}
