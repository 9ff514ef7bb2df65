using RenleTra.Optimizely.ContentSeeder.Providers.Ai;

namespace RenleTra.Optimizely.ContentSeeder.AI;

/// <summary>
/// One logged AI round-trip: the prompts that were sent and, where one came back, the
/// reply exactly as the model sent it.
/// </summary>
internal sealed record ChatTranscriptEntry(
    DateTimeOffset Timestamp,
    AiRequestKind Kind,
    string Provider,
    string Model,
    string ContentType,
    string Language,
    string Outcome,
    double DurationSeconds,
    string? FinishReason,
    long? InputTokens,
    long? OutputTokens,
    string SystemPrompt,
    string UserPrompt,
    string? JsonSchema,
    string? Response,
    string? Error);
