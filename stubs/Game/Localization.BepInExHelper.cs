// Stand-in for the game's Localization: the minimal part the LocalizationManager replacement fills (AddWord).
using System.Collections.Generic;

public partial class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    public void AddWord(string key, string value) => m_words[key] = value;
}
