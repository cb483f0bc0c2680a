// Stand-in for the LocalizationManager library: loads the calling plug-in's embedded English translations into the game.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace LocalizationManager
{
    public static class Localizer
    {
        /// <summary>Reads the resource ending in "English.yml" (flat `key: value` lines) and adds each word to Localization.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            var assembly = Assembly.GetCallingAssembly();
            var log = Logger.Sources.FirstOrDefault(s => s.SourceName == "LocalizationManager") ?? Logger.CreateLogSource("LocalizationManager");
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("English.yml"));
            if (resource == null) { log.LogWarning($"No English.yml translations embedded in {assembly.GetName().Name}"); return; }
            if (Localization.instance == null) { log.LogWarning("Localization is not ready; translations not loaded"); return; }
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource));
            int count = 0;
            for (string line; (line = reader.ReadLine()) != null;)
            {
                string t = line.Trim();
                int colon = t.IndexOf(':');
                if (t.Length == 0 || t[0] == '#' || colon <= 0) continue;
                Localization.instance.AddWord(t.Substring(0, colon).Trim(), Unquote(t.Substring(colon + 1).Trim()));
                count++;
            }
            log.LogInfo($"Loaded {count} English words from {assembly.GetName().Name}");
        }

        private static string Unquote(string v)
        {
            if (v.Length >= 2 && v[0] == '"' && v[^1] == '"')
                return v.Substring(1, v.Length - 2).Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\"", "\"").Replace("\\\\", "\\");
            if (v.Length >= 2 && v[0] == '\'' && v[^1] == '\'')
                return v.Substring(1, v.Length - 2).Replace("''", "'");
            return v;
        }
    }
}
