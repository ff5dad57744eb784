/*
 * Stand-in for the game's text localization (Localization.instance, created on first use). Words
 * are added by key (AddWord, which the localizer stand-in calls with the plug-in's translations);
 * Localize replaces each `$key` in a text with its word and leaves unknown keys as they are.
 */
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization s_instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    /// <summary>Adds or replaces a word; the key is given without the leading '$'.</summary>
    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var result = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$')
            {
                result.Append(text[i++]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            result.Append(key.Length > 0 && m_translations.TryGetValue(key, out string word) ? word : text.Substring(i, end - i));
            i = end;
        }
        return result.ToString();
    }
}
