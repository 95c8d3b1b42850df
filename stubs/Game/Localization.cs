// Stand-in for the game's Localization: $tokens replaced through a per-language dictionary, $1.. filled with arguments (plain, for building and running the plug-in here).
using System.Collections.Generic;
using System.Text;

public partial class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();

    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    /// <summary>Makes language the current one; its words stay for when it is selected again.</summary>
    public bool SetupLanguage(string language)
    {
        m_language = language;
        return true;
    }

    /// <summary>Adds a word to the current language.</summary>
    public void AddWord(string key, string text) => AddWord(m_language, key, text);

    public void AddWord(string language, string key, string text)
    {
        if (!m_languages.TryGetValue(language, out Dictionary<string, string> words))
            m_languages[language] = words = new Dictionary<string, string>();
        words[key] = text;
    }

    /// <summary>Replaces every $word (letters, digits, _) by its text in the current language.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        StringBuilder result = new StringBuilder();
        int done = 0;
        for (int start = text.IndexOf('$'); start >= 0; start = text.IndexOf('$', done))
        {
            int end = start + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            result.Append(text, done, start - done);
            result.Append(end == start + 1 ? "$" : Translate(text.Substring(start + 1, end - start - 1)));
            done = end;
        }
        return result.Append(text, done, text.Length - done).ToString();
    }

    /// <summary>Localizes text, then puts words[i] where the text says $(i+1).</summary>
    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), words[i]);
        return text;
    }

    /// <summary>A known word's text; KEY_x names the key bound to x; an unknown word shows as [word].</summary>
    private string Translate(string word)
    {
        if (m_languages.TryGetValue(m_language, out Dictionary<string, string> words) && words.TryGetValue(word, out string text))
            return text;
        return word.StartsWith("KEY_") ? word.Substring(4) : "[" + word + "]";
    }
}
