// Stand-in for the optional Guilds mod: guilds and ranks from <config>/guilds.txt, achievements kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Guilds
{
    public enum Rank { Leader = 1, Officer = 2, Member = 3 }

    public struct PlayerReference : IEquatable<PlayerReference>
    {
        public string id;
        public string name;
        public bool Equals(PlayerReference other) => id == other.id;
        public override bool Equals(object obj) => obj is PlayerReference p && Equals(p);
        public override int GetHashCode() => id?.GetHashCode() ?? 0;
        public override string ToString() => $"{name} ({id})";
    }

    public class GuildMember { public Rank rank; }
    public class GuildGeneral { public int id; }

    public class Guild
    {
        public string Name;
        public GuildGeneral General = new GuildGeneral();
        public Dictionary<PlayerReference, GuildMember> Members = new Dictionary<PlayerReference, GuildMember>();
    }

    public class AchievementConfig
    {
        public string name;
        public string description;
        public string icon;
        public List<float> progress;
        public List<int> level;
    }

    [BepInPlugin("org.bepinex.plugins.guilds", "Guilds", "1.0.0")]
    public class GuildsPlugin : BaseUnityPlugin
    {
        internal static GuildsPlugin instance;
        internal static ManualLogSource Log;
        private void Awake() { instance = this; Log = Logger; Log.LogInfo("Guilds file: " + API.FilePath); }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public static class API
    {
        private static readonly object _lock = new object();
        private static Dictionary<int, Guild> _guilds = new Dictionary<int, Guild>();
        private static DateTime _stamp = DateTime.MinValue;
        private static readonly Dictionary<string, AchievementConfig> _achievements = new Dictionary<string, AchievementConfig>();
        private static readonly Dictionary<(int, string), float> _progress = new Dictionary<(int, string), float>();
        private static readonly Dictionary<int, Sprite> _icons = new Dictionary<int, Sprite>();

        /// <summary>One member a line: GuildName;GuildId;PlayerId;PlayerName;Rank (Leader, Officer, Member or 1-3).</summary>
        public static string FilePath => Path.Combine(Paths.ConfigPath, "guilds.txt");

        public static bool IsLoaded() => GuildsPlugin.instance != null;

        public static Guild GetPlayerGuild(PlayerReference player)
        {
            lock (_lock) return Guilds().Values.FirstOrDefault(g => g.Members.ContainsKey(player));
        }

        public static Guild GetGuild(int id)
        {
            lock (_lock) return Guilds().TryGetValue(id, out var g) ? g : null;
        }

        /// <summary>A blank placeholder icon per guild (no guild art exists here).</summary>
        public static Sprite GetGuildIcon(Guild guild)
        {
            lock (_lock)
            {
                if (!_icons.TryGetValue(guild.General.id, out var icon))
                {
                    var tex = new Texture2D(32, 32);
                    icon = _icons[guild.General.id] = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
                }
                icon.name = "GuildIcon_" + guild.Name;
                return icon;
            }
        }

        public static void RegisterAchievement(string key, AchievementConfig config)
        {
            lock (_lock) _achievements[key] = config;
            GuildsPlugin.Log?.LogInfo($"Achievement registered: {key} ({config.name}), thresholds {string.Join("/", config.progress ?? new List<float>())}");
        }

        public static void IncreaseAchievementProgress(Guild guild, string achievement, float amount)
        {
            float before, after;
            AchievementConfig config;
            lock (_lock)
            {
                _progress.TryGetValue((guild.General.id, achievement), out before);
                after = _progress[(guild.General.id, achievement)] = before + amount;
                _achievements.TryGetValue(achievement, out config);
            }
            GuildsPlugin.Log?.LogInfo($"Guild {guild.Name} achievement {achievement}: {before} -> {after}");
            if (config?.progress == null) return;
            for (int i = 0; i < config.progress.Count; i++)
                if (before < config.progress[i] && after >= config.progress[i])
                    GuildsPlugin.Log?.LogInfo($"Guild {guild.Name} reached {config.name} tier {i + 1} (level {config.level?.ElementAtOrDefault(i)})");
        }

        /// <summary>The guilds from the file, re-read when its write time changes.</summary>
        private static Dictionary<int, Guild> Guilds()
        {
            DateTime stamp = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;
            if (stamp == _stamp) return _guilds;
            _stamp = stamp;
            var guilds = new Dictionary<int, Guild>();
            if (stamp != DateTime.MinValue)
            {
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var p = line.Split(';').Select(s => s.Trim()).ToArray();
                    if (p.Length < 4 || p[0].StartsWith("#") || !int.TryParse(p[1], out int id) || id == 0) continue;
                    if (!guilds.TryGetValue(id, out var g)) guilds[id] = g = new Guild { Name = p[0], General = { id = id } };
                    var rank = p.Length > 4 && Enum.TryParse(p[4], true, out Rank r) ? r : Rank.Member;
                    g.Members[new PlayerReference { id = p[2], name = p[3] }] = new GuildMember { rank = rank };
                }
            }
            _guilds = guilds;
            GuildsPlugin.Log?.LogInfo($"Read {guilds.Count} guild(s) from {FilePath}");
            return _guilds;
        }
    }
}
