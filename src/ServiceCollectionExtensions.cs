/*
 * Registers a content generation provider that calls a chat client. Options are bound through a
 * delegate and checked when the host starts. The first overload stores the caller's client factory
 * under a fixed key. It then replaces every earlier provider registration with a scoped
 * ChatClientContentGenerationProvider. The second overload passes a factory that resolves the
 * container's unkeyed IChatClient.
 */
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.AI;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the AI generation provider backed by any
    /// <see cref="Microsoft.Extensions.AI.IChatClient"/>, replacing any content generation
    /// provider registered before it.
    /// </summary>
    public static IServiceCollection UseAiForContentSeeder(
        this IServiceCollection services,
        Func<IServiceProvider, IChatClient> clientFactory,
        Action<ChatClientProviderOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(clientFactory);
        ArgumentNullException.ThrowIfNull(configure);

        // ValidateOnStart makes a failed rule stop the host at startup, rather than when the
        // options are first resolved.
        services.AddOptions<ChatClientProviderOptions>()
            .Configure(configure)
            .Validate(o => !string.IsNullOrWhiteSpace(o.Model),
                "ContentSeeder chat client provider: Model is required (set ContentSeeder:ChatClient:Model, e.g. llama3.2:3b on Ollama).")
            .Validate(o => o.MaxOutputTokens > 0,
                "ContentSeeder chat client provider: MaxOutputTokens must be greater than zero.")
            .Validate(o => o.Transcripts is not { Enabled: true }
                           || (!string.IsNullOrWhiteSpace(o.Transcripts.Directory) && o.Transcripts.Format != 0),
                "ContentSeeder chat client provider: Transcripts needs a Directory and a Format (Json, Text or Both) when Enabled is true.")
            .ValidateOnStart();

        // TryAdd means that if this method is called twice, the first factory stays registered.
        // The key keeps this client apart from any unkeyed IChatClient, which the second overload
        // resolves.
        services.TryAddKeyedSingleton<IChatClient>(ChatClientContentGenerationProvider.ClientKey,
            (sp, _) => clientFactory(sp));
        // Removing before adding leaves exactly one provider registration, whatever was registered
        // earlier.
        services.RemoveAll<IContentGenerationProvider>();
        services.AddScoped<IContentGenerationProvider, ChatClientContentGenerationProvider>();
        return services;
    }

    /// <summary>
    /// Variant for when IChatClient is already registered in the container.
    /// </summary>
    public static IServiceCollection UseAiForContentSeeder(
        this IServiceCollection services,
        Action<ChatClientProviderOptions> configure)
        => services.UseAiForContentSeeder(sp => sp.GetRequiredService<IChatClient>(), configure);
}
