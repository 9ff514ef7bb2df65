namespace RenleTra.Optimizely.ContentSeeder.Providers.Ai;

/// <summary>
/// One item to write: the prompts to send and the JSON schema the reply must match.
/// </summary>
public sealed record AiContentRequest(
    AiRequestKind Kind,
    string ContentTypeName,
    string Language,
    string SystemPrompt,
    string UserPrompt,
    string JsonSchema);
