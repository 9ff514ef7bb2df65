/*
 * Tests the library end to end through a real host that TestHost starts the way an application
 * would, with UseAiForContentSeeder in its service registrations. Fake chat clients stand in for
 * the model: they return set replies or throw, and record the call count and the last options
 * sent. The tests check four things: provider replacement by either registration overload, options
 * validation when the host starts, a plain write, and the run-wide switch-off after a
 * configuration error. A last test checks the transcript files written for a chat.
 */
using System.Net;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.AI.Tests;

/// <summary>One test a job, through a host that registers the library as an application does.</summary>
public sealed class JobTests
{
    [Fact]
    public async Task Either_overload_replaces_an_earlier_provider_and_uses_its_client()
    {
        // Two different replies show which client produced the result: "keyed" comes from the
        // factory and "unkeyed" from the container.
        var keyed = FakeChatClient.Replying("""{"Heading":"keyed"}""");
        var unkeyed = FakeChatClient.Replying("""{"Heading":"unkeyed"}""");
        using var withFactory = await TestHost.StartAsync(s =>
        {
            // This earlier registration throws if it is ever resolved, so Assert.Single below
            // passing without an exception shows the new registration replaced it, not just
            // followed it.
            s.AddScoped<IContentGenerationProvider>(_ => throw new InvalidOperationException("earlier provider"));
            s.AddSingleton<IChatClient>(unkeyed);
            s.UseAiForContentSeeder(_ => keyed, o => o.Model = "m");
        });
        using var withContainer = await TestHost.StartAsync(s =>
        {
            s.AddSingleton<IChatClient>(unkeyed);
            // This overload takes no client factory, so the only client it can use is the
            // IChatClient registered in the container.
            s.UseAiForContentSeeder(o => o.Model = "m");
        });

        var providers = withFactory.Services.CreateScope().ServiceProvider.GetServices<IContentGenerationProvider>();
        Assert.Equal("""{"Heading":"keyed"}""", await Assert.Single(providers).GenerateAsync(TestHost.Request, default));
        var fromContainer = withContainer.Services.CreateScope().ServiceProvider.GetRequiredService<IContentGenerationProvider>();
        Assert.Equal("""{"Heading":"unkeyed"}""", await fromContainer.GenerateAsync(TestHost.Request, default));
    }

    /// <summary>
    /// Each row sets Model to "m" so that only the rule named in the message fails. The last row
    /// sets Format to 0 and leaves Directory unset, and the test only requires the Directory
    /// message to appear somewhere in the error text.
    /// </summary>
    public static TheoryData<Action<ChatClientProviderOptions>, string> InvalidOptions => new()
    {
        { o => o.Model = " ", "Model is required" },
        { o => { o.Model = "m"; o.MaxOutputTokens = 0; }, "MaxOutputTokens must be greater than zero" },
        { o => { o.Model = "m"; o.Transcripts = new() { Enabled = true, Directory = "" }; }, "Transcripts needs a Directory" },
        { o => { o.Model = "m"; o.Transcripts = new() { Enabled = true, Format = 0 }; }, "Transcripts needs a Directory" },
    };

    [Theory]
    [MemberData(nameof(InvalidOptions))]
    public async Task Invalid_options_stop_the_host_at_start(Action<ChatClientProviderOptions> configure, string message)
    {
        // The exception is expected from TestHost.StartAsync, because the host's start is what
        // runs the options validation.
        var error = await Assert.ThrowsAsync<OptionsValidationException>(
            () => TestHost.StartAsync(s => s.UseAiForContentSeeder(_ => FakeChatClient.Replying("{}"), configure)));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task A_write_request_returns_the_models_json_object()
    {
        var client = FakeChatClient.Replying("""{"Heading":"Spring gardens"}""");
        var provider = await TestHost.ProviderAsync(client);

        Assert.Equal("""{"Heading":"Spring gardens"}""", await provider.GenerateAsync(TestHost.Request, default));
        // "test-model" is the Model that TestHost.ProviderAsync sets, so this shows the option
        // reaches the ChatOptions the client receives.
        Assert.Equal("test-model", client.LastOptions?.ModelId);
    }

    [Fact]
    public async Task A_configuration_error_switches_ai_writing_off_for_the_rest_of_the_run()
    {
        // A 401 counts as a configuration error. The first call sets the provider's disabled flag,
        // so the second call returns null without reaching the client (Calls stays 1).
        // Interlocked.Exchange lets only that first switch log the warning.
        var client = new FakeChatClient(() => throw new HttpRequestException("Unauthorized", null, HttpStatusCode.Unauthorized));
        var logs = new LogLines();
        var provider = await TestHost.ProviderAsync(client, o => o.DisplayName = "Local", logs);

        Assert.Null(await provider.GenerateAsync(TestHost.Request, default));
        Assert.Null(await provider.GenerateAsync(TestHost.Request, default));
        Assert.Equal(1, client.Calls);
        Assert.Single(logs.Lines, l => l.StartsWith("Warning: Local (test-model) cannot be used as configured"));
    }

    [Fact]
    public async Task Transcripts_write_the_days_jsonl_and_txt_and_the_readme()
    {
        var directory = TestHost.TempDirectory();
        var provider = await TestHost.ProviderAsync(
            FakeChatClient.Replying("""{"Heading":"Spring gardens"}"""), TestHost.Transcripts(directory, ChatTranscriptFormat.Both));

        await provider.GenerateAsync(TestHost.Request, default);

        // The day's file name uses the local date, so the test builds the same stem with
        // DateTimeOffset.Now.
        var stem = Path.Combine(directory, $"content-seeder-chats-{DateTimeOffset.Now:yyyy-MM-dd}");
        var json = await File.ReadAllTextAsync(stem + ".jsonl");
        Assert.Contains("\"outcome\":\"Completed\"", json);
        Assert.Contains("""{"role":"assistant","content":"{\"Heading\":\"Spring gardens\"}"}""", json);
        // The request's language is "sv", and the text transcript labels it in the form
        // AiPromptBuilder.LanguageLabel gives: "Swedish (sv)".
        Assert.Contains("Item       ArticlePage, Swedish (sv)", await File.ReadAllTextAsync(stem + ".txt"));
        Assert.StartsWith("CONTENT SEEDER - AI CHAT TRANSCRIPTS", await File.ReadAllTextAsync(Path.Combine(directory, "README.txt")));
    }
}
