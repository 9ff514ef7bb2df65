namespace RenleTra.Optimizely.ContentSeeder.AI;

/// <summary>
/// Transcript output formats; combine with a bitwise OR.
/// </summary>
[Flags]
public enum ChatTranscriptFormat
{
    /// <summary>&lt;c&gt;content-seeder-chats-yyyy-MM-dd.jsonl&lt;/c&gt; - one record per line, written as it happens.</summary>
    Json = 1,

    /// <summary>&lt;c&gt;content-seeder-chats-yyyy-MM-dd.txt&lt;/c&gt; - headed sections, meant for reading.</summary>
    Text = 2,

    /// <summary>Both files side by side.</summary>
    Both = Json | Text,
}
