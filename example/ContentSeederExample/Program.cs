/*
 * The host's part, and no more: binds ContentSeeder:ChatClient (appsettings.json, environment or
 * command line), registers the provider with an OpenAI-compatible chat client, starts the host so
 * the options are validated, and asks for two items, printing each JSON object or "(no content)".
 */
using System.ClientModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using OpenAI;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.AI;
using RenleTra.Optimizely.ContentSeeder.Providers.Ai;

// ContentRootPath is the build output folder, so appsettings.json is found there whatever the
// working directory is. Args are passed so that command-line values can override
// ContentSeeder:ChatClient.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});
var section = builder.Configuration.GetSection("ContentSeeder:ChatClient");
// The client factory and the options binding read the same section. A missing ApiKey becomes an
// empty credential, and a missing Endpoint falls back to a local default.
builder.Services.UseAiForContentSeeder(
    _ => new OpenAI.Chat.ChatClient(
            section["Model"],
            new ApiKeyCredential(section["ApiKey"] ?? ""),
            new OpenAIClientOptions { Endpoint = new Uri(section["Endpoint"] ?? "http://localhost:5080/v1") })
        .AsIChatClient(),
    section.Bind);

using var host = builder.Build();
try
{
    // Starting the host is what runs options validation; a failure prints its message and the
    // program exits with 1.
    await host.StartAsync();
}
catch (OptionsValidationException exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

// Both requests share this system prompt. Each schema lists every property as required and sets
// additionalProperties to false.
const string System = "You write realistic web copy an editor would publish. Reply with the JSON object only.";
AiContentRequest[] requests =
[
    new(AiRequestKind.Write, "ArticlePage", "en", System,
        "Write an ArticlePage in English.\nAngle: a how-to about planning a garden in spring.",
        """{"type":"object","properties":{"Heading":{"type":"string"},"Intro":{"type":"string"},"Body":{"type":"string"}},"required":["Heading","Intro","Body"],"additionalProperties":false}"""),
    new(AiRequestKind.Write, "TeaserBlock", "sv", System,
        "Write a TeaserBlock in Swedish.\nAngle: a customer story about a bakery in Malmö.",
        """{"type":"object","properties":{"Title":{"type":"string"},"Text":{"type":"string"},"LinkText":{"type":"string"}},"required":["Title","Text","LinkText"],"additionalProperties":false}"""),
];

// The provider is resolved inside a scope, which is disposed before the host stops.
using (var scope = host.Services.CreateScope())
{
    var provider = scope.ServiceProvider.GetRequiredService<IContentGenerationProvider>();
    foreach (var request in requests)
    {
        // A null here means either a reply that was not a JSON object or AI writing switched off
        // after a configuration error; both print "(no content)".
        var json = await provider.GenerateAsync(request, CancellationToken.None);
        Console.WriteLine($"{request.ContentTypeName} ({request.Language}): {json ?? "(no content)"}");
    }
}

await host.StopAsync();
return 0;
