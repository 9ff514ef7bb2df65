/*
 * Formats each logged AI round-trip as a JSON Lines record, a plain text block or both, and
 * appends it to files named after the date in the entry's own timestamp. WriteAsync builds the
 * file stem and then takes a lock shared by every instance. Under that lock it creates the folder
 * and appends to each chosen file. When either file was new, it also rewrites README.txt from
 * ChatTranscriptGuide. ToJson and ToText only build strings, and Heading, Section and Count are
 * helpers for the text layout. Any exception is logged as a warning and never reaches the caller.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Providers.Ai;

namespace RenleTra.Optimizely.ContentSeeder.AI;

/// <summary>
/// Appends <see cref="ChatTranscriptEntry"/> records to one file per day in the JSON Lines,
/// plain text or both formats picked by <see cref="ChatTranscriptOptions.Format"/>. A write
/// that fails is logged and then forgotten: a transcript file is for reading afterwards and
/// must never be able to fail an AI call that would otherwise have worked.
/// </summary>
internal sealed class ChatTranscriptWriter
{
    /// <summary>
    /// Static, so every writer in the process shares it. With a count of one, concurrent appends
    /// never interleave within a file, and the File.Exists checks see settled files.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);
    private static readonly JsonSerializerOptions _json = new()
    {
        // System prompts and error messages may contain anything; readable beats escaped.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    /// <summary>
    /// UTF-8 with no byte order mark, so the JSON Lines file starts directly with its first record.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);
    private const string Rule = "================================================================================";

    private readonly ChatTranscriptOptions _options;
    private readonly ILogger _logger;

    public ChatTranscriptWriter(ChatTranscriptOptions options, ILogger logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// A writer for the given settings, or null when transcripts are not enabled.
    /// </summary>
    public static ChatTranscriptWriter? Create(ChatTranscriptOptions options, ILogger logger)
        => options.Enabled ? new ChatTranscriptWriter(options, logger) : null;

    public async Task WriteAsync(ChatTranscriptEntry entry)
    {
        try
        {
            // A relative setting resolves against the current working directory, and both the
            // folder and the file paths use this absolute form.
            var directory = Path.GetFullPath(_options.Directory);
            // The date comes from the entry's Timestamp in its own offset, not from the clock at
            // write time, so a late entry still lands in the file for the day it started.
            var stem = Path.Combine(directory,
                "content-seeder-chats-" + entry.Timestamp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            // The wait sits outside the inner try, so Release runs only after the lock was
            // actually taken.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                Directory.CreateDirectory(directory);
                var newDay = false;

                if (_options.Format.HasFlag(ChatTranscriptFormat.Json))
                {
                    // The check must come before the append, because appending creates the file;
                    // `|=` lets a missing file in either format mark the day as new.
                    newDay |= !File.Exists(stem + ".jsonl");
                    await File.AppendAllTextAsync(stem + ".jsonl", ToJson(entry) + "\n", Utf8).ConfigureAwait(false);
                }

                if (_options.Format.HasFlag(ChatTranscriptFormat.Text))
                {
                    var body = ToText(entry);
                    if (!File.Exists(stem + ".txt"))
                    {
                        newDay = true;
                        // The guide header is prepended only when the text file does not exist
                        // yet, so it appears once, at the top of each day's file.
                        body = ChatTranscriptGuide.TextHeader(entry.Timestamp) + body;
                    }
                    await File.AppendAllTextAsync(stem + ".txt", body, Utf8).ConfigureAwait(false);
                }

                if (newDay)
                {
                    // Overwritten rather than appended, so the directory keeps a single current
                    // copy of the guide.
                    await File.WriteAllTextAsync(Path.Combine(directory, ChatTranscriptGuide.ReadmeFileName), ChatTranscriptGuide.Readme, Utf8).ConfigureAwait(false);
                }
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception ex)
        {
            // This catch also covers path building and waiting, not just file I/O; it logs the
            // Directory setting as configured, not the resolved path.
            _logger.LogWarning(ex, "Could not write the AI chat transcript to {Directory}.", _options.Directory);
        }
    }

    private static string ToJson(ChatTranscriptEntry entry)
    {
        object? schema;
        try
        {
            // When the schema parses, it is embedded as nested JSON instead of a quoted string.
            // Clone gives an element that stays valid independently of the parsed document.
            schema = JsonDocument.Parse(entry.JsonSchema).RootElement.Clone();
        }
        catch (JsonException)
        {
            // A schema that does not parse is kept as plain text rather than losing the line.
            schema = entry.JsonSchema;
        }

        // Duration is rounded to two places, for example 3.14159 becomes 3.14. The Where filter
        // drops any message whose content is null, such as the assistant message when no reply
        // came back.
        return JsonSerializer.Serialize(new
        {
            timestamp = entry.Timestamp,
            kind = entry.Kind.ToString(),
            provider = entry.Provider,
            model = entry.Model,
            contentType = entry.ContentType,
            language = entry.Language,
            outcome = entry.Outcome,
            durationSeconds = Math.Round(entry.DurationSeconds, 2),
            finishReason = entry.FinishReason,
            usage = new { inputTokens = entry.InputTokens, outputTokens = entry.OutputTokens },
            // One object per message, in the chat API's own shape.
            messages = new[]
            {
                new { role = "system", content = entry.SystemPrompt },
                new { role = "user", content = entry.UserPrompt },
                new { role = "assistant", content = entry.Response }
            }.Where(m => m.content is not null),
            jsonSchema = schema,
            error = entry.Error
        }, _json);
    }

    private static string ToText(ChatTranscriptEntry entry)
    {
        // If the model is blank, only the provider is shown; otherwise, provider P with model M
        // gives "P (M)".
        var model = string.IsNullOrWhiteSpace(entry.Model) ? entry.Provider : entry.Provider + " (" + entry.Model + ")";

        var sb = new StringBuilder();
        sb.AppendLine(Rule);
        Heading(sb, "Started", entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
        Heading(sb, "Kind", ChatTranscriptGuide.Describe(entry.Kind));
        Heading(sb, "Item", entry.ContentType + ", " + AiPromptBuilder.LanguageLabel(entry.Language));
        Heading(sb, "Model", model);
        Heading(sb, "Outcome", entry.Outcome + " in " + entry.DurationSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s");
        // The Tokens line appears when at least one count is known, and the missing count shows as
        // "?", for example "120 in, ? out".
        if (entry.InputTokens is not null || entry.OutputTokens is not null)
        {
            Heading(sb, "Tokens", Count(entry.InputTokens) + " in, " + Count(entry.OutputTokens) + " out");
        }
        sb.AppendLine(Rule);
        sb.AppendLine();

        Section(sb, "SYSTEM PROMPT (sent to the model)", entry.SystemPrompt);
        Section(sb, "USER PROMPT (sent to the model)", entry.UserPrompt);

        if (entry.Response is not null)
        {
            Section(sb, "MODEL REPLY (as received, before the seeder's checks)", entry.Response);
        }
        if (entry.Error is not null)
        {
            Section(sb, "ERROR", entry.Error);
        }

        // This blank line separates one entry from the next in the day's file.
        sb.AppendLine();
        return sb.ToString();
    }

    private static string Count(long? tokens) => tokens?.ToString(CultureInfo.InvariantCulture) ?? "?";

    /// <summary>
    /// PadRight(11) lines every value up in one column, since the longest label, "Outcome" or
    /// "Started", has seven characters.
    /// </summary>
    private static void Heading(StringBuilder sb, string label, string value)
        => sb.Append(label.PadRight(11)).AppendLine(value);

    private static void Section(StringBuilder sb, string title, string body)
    {
        sb.AppendLine($"--- {title} ---");
        // TrimEnd strips trailing whitespace and newlines, so each body ends with exactly one line
        // break followed by the blank line.
        sb.AppendLine(body.TrimEnd());
        sb.AppendLine();
    }
}
