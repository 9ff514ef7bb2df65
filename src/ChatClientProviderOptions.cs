/*
 * Holds the settings ChatClientContentGenerationProvider reads for every request: model, reasoning
 * effort, output-token limit, schema mode and strict flag, with the display name for logs and the
 * transcript settings. The transcript settings are read only when the provider is constructed.
 */
using Microsoft.Extensions.AI;

namespace RenleTra.Optimizely.ContentSeeder.AI;

/// <summary>
/// Generation parameters for the chat client path. The backing service and its credentials are
/// not held here: the seeder does not talk to providers, so each service is reached
/// through the host application's own IChatClient.
/// </summary>
public sealed class ChatClientProviderOptions
{
    /// <summary>
    /// The model provider's name as it reads in the log, for example "OpenAI" or "Ollama". Left
    /// unset, it is taken from the client's reported metadata, or "AI" when the client reports none.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Sent as the request's ModelId, reported as ModelName, and written to the transcript when the
    /// response carries no model id of its own; left at its default, an empty model id is sent.
    /// </summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// How much the model reasons before answering. Higher effort is slower. Null leaves
    /// the model's own default.
    /// </summary>
    public ReasoningEffort? Effort { get; set; }

    /// <summary>
    /// The output token limit. It has to leave room for the reasoning some models do before
    /// answering, otherwise the reply is cut off at the limit and the JSON is truncated. That is
    /// reported as its own outcome rather than a failure, and raising this is the way to get the
    /// item written.
    /// </summary>
    public int MaxOutputTokens { get; set; } = 16000;

    /// <summary>
    /// Whether to send the content type's JSON schema as structured output. False falls back to
    /// plain JSON mode, which only guarantees the reply parses as JSON.
    /// </summary>
    public bool UseJsonSchema { get; set; } = true;

    /// <summary>
    /// Whether to add the "strict" flag so the service enforces the schema. Only applies with
    /// <see cref="UseJsonSchema"/>. Turn this off for a provider that accepts the schema but not
    /// the strict flag.
    /// </summary>
    public bool StrictJsonSchema { get; set; } = true;

    /// <summary>
    /// Saves each chat's prompts and reply to a daily transcript file, off by default because the
    /// files hold the site's full writing brief in plain text.
    /// </summary>
    public ChatTranscriptOptions Transcripts { get; set; } = new();
}
