using RenleTra.Optimizely.ContentSeeder.Providers.Ai;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// What the content seeder calls to have an item's text written.
/// </summary>
public interface IContentGenerationProvider
{
    /// <summary>
    /// Returns the item's fields as the text of one JSON object, or null when there is none to use.
    /// </summary>
    Task<string?> GenerateAsync(AiContentRequest request, CancellationToken ct);
}
