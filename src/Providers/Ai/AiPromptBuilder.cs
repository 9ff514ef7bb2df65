using System.Globalization;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Ai;

/// <summary>
/// Text pieces for the prompts and transcripts.
/// </summary>
public static class AiPromptBuilder
{
    /// <summary>
    /// "Swedish (sv)" for "sv"; a tag that names no known culture is returned as it is.
    /// </summary>
    public static string LanguageLabel(string language)
    {
        try
        {
            return CultureInfo.GetCultureInfo(language, predefinedOnly: true).EnglishName + " (" + language + ")";
        }
        catch (CultureNotFoundException)
        {
            return language;
        }
    }
}
