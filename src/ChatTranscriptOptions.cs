namespace RenleTra.Optimizely.ContentSeeder.AI;

/// <summary>
/// Where and how the AI chat transcripts are written.
/// </summary>
public sealed class ChatTranscriptOptions
{
    /// <summary>
    /// Whether chats are written at all. Transcripts hold the seed definition's writing brief and
    /// the text the model wrote, so they are off by default.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The folder the transcripts are written to. Each day's chats are written as two sibling
    /// files that differ only in their extension, .txt and .jsonl, with a README noting what each
    /// holds beside them.
    /// </summary>
    public string Directory { get; set; } = "App_Data/ContentSeeder/Transcripts";

    /// <summary>
    /// Which of the two files to write. Both, at the default, keeps the text file for reading and
    /// the JSON-lines file for tooling; neither is a subset of the other.
    /// </summary>
    public ChatTranscriptFormat Format { get; set; } = ChatTranscriptFormat.Both;
}
