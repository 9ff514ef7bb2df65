namespace RenleTra.Optimizely.ContentSeeder.Providers.Ai;

/// <summary>
/// Why a chat is sent: a first draft, a translation or a rewrite to fit a limit.
/// </summary>
public enum AiRequestKind
{
    Write,
    Translate,
    Shorten,
}
