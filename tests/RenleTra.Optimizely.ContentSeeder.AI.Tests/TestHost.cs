/*
 * Test doubles and a host builder shared by the test classes. FakeChatClient answers from a
 * delegate, counts calls, keeps the last ChatOptions and can report a metadata name. LogLines is
 * both logger provider and logger, and keeps each entry as "Level: message" so tests can match
 * warnings as text. TestHost starts an empty host with the given registrations and LogLines as its
 * only log output. ProviderAsync builds on it: it always sets Model to "test-model" before a
 * test's own changes, and returns the provider from a fresh scope.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.AI;
using RenleTra.Optimizely.ContentSeeder.Providers.Ai;

namespace RenleTra.Optimizely.ContentSeeder.AI.Tests;

/// <summary>A chat client that answers with what the test gives it and counts the chats.</summary>
internal sealed class FakeChatClient(Func<ChatResponse> reply, string? reportedName = null) : IChatClient
{
    public int Calls { get; private set; }
    public ChatOptions? LastOptions { get; private set; }

    /// <summary>
    /// Usage is fixed at 12 input and 7 output tokens, and the finish reason defaults to Stop
    /// unless a test gives one.
    /// </summary>
    public static FakeChatClient Replying(string text, ChatFinishReason? finish = null, string? reportedName = null)
        => new(() => new ChatResponse(new ChatMessage(ChatRole.Assistant, text))
        {
            FinishReason = finish ?? ChatFinishReason.Stop,
            Usage = new UsageDetails { InputTokenCount = 12, OutputTokenCount = 7 },
        }, reportedName);

    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Calls is counted before reply() runs, so a delegate that throws still counts as a chat,
        // as the configuration-error test needs.
        Calls++;
        LastOptions = options;
        return Task.FromResult(reply());
    }

    /// <summary>
    /// Any streaming call fails with NotSupportedException; the tests only use GetResponseAsync.
    /// </summary>
    public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    /// <summary>
    /// Only ChatClientMetadata is answered, and only when a name was given; otherwise null lets the
    /// provider-name test reach its "AI" fallback.
    /// </summary>
    public object? GetService(Type serviceType, object? serviceKey = null)
        => serviceType == typeof(ChatClientMetadata) && reportedName is not null ? new ChatClientMetadata(reportedName) : null;

    public void Dispose()
    {
    }
}

/// <summary>Keeps every log line as "Level: message".</summary>
internal sealed class LogLines : ILoggerProvider, ILogger
{
    /// <summary>
    /// A concurrent queue, so entries logged from any thread are kept.
    /// </summary>
    public ConcurrentQueue<string> Lines { get; } = new();
    /// <summary>
    /// Every category gets this same instance, so all lines land in one queue.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Lines.Enqueue($"{logLevel}: {formatter(state, exception)}");
    public void Dispose()
    {
    }
}

internal static class TestHost
{
    /// <summary>
    /// Every test sends this request: an ArticlePage in "sv" whose schema requires Heading.
    /// </summary>
    public static readonly AiContentRequest Request = new(
        AiRequestKind.Write, "ArticlePage", "sv", "You write web copy.", "Write an ArticlePage.",
        """{"type":"object","properties":{"Heading":{"type":"string"}},"required":["Heading"]}""");

    /// <summary>Starts a host the way an application joins the library, with its own registrations.</summary>
    public static async Task<IHost> StartAsync(Action<IServiceCollection> register, LogLines? logs = null)
    {
        // The empty builder adds no configuration sources or default log providers, so only the
        // registrations below take part.
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        // Without a given LogLines a new one still collects the output, so no other log provider
        // is needed.
        builder.Services.AddLogging(l => l.AddProvider(logs ?? new LogLines()));
        register(builder.Services);
        var host = builder.Build();
        // Options validation runs here, which is why the invalid-options tests expect StartAsync
        // to throw.
        await host.StartAsync();
        return host;
    }

    /// <summary>The provider from a scope of a started host that uses the given client.</summary>
    public static async Task<IContentGenerationProvider> ProviderAsync(
        IChatClient client, Action<ChatClientProviderOptions>? configure = null, LogLines? logs = null)
    {
        // Model is set before the test's configure action runs, so a test can still change or
        // blank it.
        var host = await StartAsync(s => s.UseAiForContentSeeder(_ => client, o =>
        {
            o.Model = "test-model";
            configure?.Invoke(o);
        }), logs);
        // Each call starts its own host, so the provider's disabled flag and transcript state do
        // not carry from one test to the next.
        return host.Services.CreateScope().ServiceProvider.GetRequiredService<IContentGenerationProvider>();
    }

    /// <summary>
    /// This only builds a unique path and creates nothing, so the transcript tests expect the
    /// provider to create the directory.
    /// </summary>
    public static string TempDirectory() => Path.Combine(Path.GetTempPath(), "seeder-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// This turns transcripts on with the given directory and format, replacing any transcript
    /// options set before.
    /// </summary>
    public static Action<ChatClientProviderOptions> Transcripts(string directory, ChatTranscriptFormat format)
        => o => o.Transcripts = new ChatTranscriptOptions { Enabled = true, Directory = directory, Format = format };
}
