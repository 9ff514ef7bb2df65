using System.Text.Json;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Ai;

/// <summary>
/// Base of the AI providers: sends the request through <see cref="GenerateJsonAsync"/>, keeps only
/// a reply that is a JSON object, and switches AI writing off for the rest of the run after an
/// error that every later request would hit as well.
/// </summary>
public abstract class AiContentGenerationProvider(ILogger logger) : IContentGenerationProvider
{
    private int _disabled;

    /// <summary>The model provider's name, as the log shows it.</summary>
    protected abstract string ProviderName { get; }

    /// <summary>The model id, as the log shows it.</summary>
    protected abstract string ModelName { get; }

    /// <summary>Sends one chat and returns the reply's JSON text, or null.</summary>
    protected abstract Task<string?> GenerateJsonAsync(AiContentRequest request, CancellationToken ct);

    /// <summary>Whether the exception means every later request will fail too.</summary>
    protected virtual bool IsConfigurationError(Exception exception) => false;

    public async Task<string?> GenerateAsync(AiContentRequest request, CancellationToken ct)
    {
        if (Volatile.Read(ref _disabled) != 0)
        {
            return null;
        }

        string? json;
        try
        {
            json = await GenerateJsonAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsConfigurationError(exception))
        {
            if (Interlocked.Exchange(ref _disabled, 1) == 0)
            {
                logger.LogWarning(exception,
                    "{Provider} ({Model}) cannot be used as configured; AI writing is off for the rest of this run.",
                    ProviderName, ModelName);
            }
            return null;
        }

        return IsJsonObject(json) ? json : null;
    }

    private static bool IsJsonObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
