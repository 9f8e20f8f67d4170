// Stand-in for the game's Localization: replaces $tokens in text from a small English table, $KEY_ tokens with bound keys.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class Localization
{
    private static Localization m_instance;

    public static Localization instance
    {
        get
        {
            if (m_instance == null) m_instance = new Localization();
            return m_instance;
        }
    }

    private static readonly Regex s_token = new Regex(@"\$([A-Za-z_][A-Za-z0-9_]*)");

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "text_player_arrived", "I have arrived!" },
        { "biome_meadows", "Meadows" },
        { "biome_blackforest", "Black Forest" },
        { "biome_swamp", "Swamp" },
        { "biome_mountain", "Mountain" },
        { "biome_plains", "Plains" },
        { "biome_mistlands", "Mistlands" },
        { "biome_ashlands", "Ashlands" },
        { "biome_deepnorth", "Deep North" },
        { "biome_ocean", "Ocean" },
        { "piece_workbench", "Workbench" },
        { "piece_stonecutter", "Stonecutter" },
        { "piece_forge", "Forge" },
        { "msg_added", "Added" },
        { "msg_removed", "Removed" },
        { "msg_repaired", "$1 repaired" },
        { "msg_sold", "Sold $1 for $2 coins" },
        { "menu_resume", "Resume" },
        { "menu_logout", "Logout" },
        { "menu_exit", "Exit" },
    };

    /// <summary>Adds or replaces a word (key without the $).</summary>
    public void AddWord(string key, string text)
    {
        m_translations[key] = text;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        // $KEY_Name is the key bound to the button Name, as the game shows it.
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t
            : Catalogue.EnglishNames.TryGetValue(m.Value, out t) ? t
            : m.Groups[1].Value.StartsWith("KEY_") ? GetBoundKeyString(m.Groups[1].Value.Substring(4))
            : "[" + m.Groups[1].Value + "]");
    }

    /// <summary>Localizes text, then puts words[i] (localized) where $1, $2 ... stand.</summary>
    public string Localize(string text, params string[] words)
    {
        text = Localize(text) ?? "";
        for (int i = 0; i < words.Length; i++)
            text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }

    /// <summary>The key bound to a ZInput button, as text (e.g. "E").</summary>
    public string GetBoundKeyString(string bindingName, bool emptyStringOnMissingBinding = false)
    {
        string key = ZInput.GetBoundKeyString(bindingName);
        if (key == null) return emptyStringOnMissingBinding ? "" : "[" + bindingName + "]";
        return key;
    }
}
