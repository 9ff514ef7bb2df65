namespace RenleTra.Optimizely.ContentSeeder.AI;

/// <summary>
/// Transcript output formats; combine with a bitwise OR.
/// </summary>
[Flags]
public enum ChatTranscriptFormat
{
    /// <summary><c>content-seeder-chats-yyyy-MM-dd.jsonl</c> - one record per line, written as it happens.</summary>
    Json = 1,

    /// <summary><c>content-seeder-chats-yyyy-MM-dd.txt</c> - headed sections, meant for reading.</summary>
    Text = 2,

    /// <summary>Both files side by side.</summary>
    Both = Json | Text,
}
