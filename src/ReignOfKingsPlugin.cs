/*
 * Runs the plugin's startup, configuration and periodic update loop. Awake binds every config
 * entry between a sync setup and one single save. It then registers the castle location, applies
 * the Harmony patches and starts a repeating Tick. Tick applies pending setting changes and then
 * calls each subsystem's update in a fixed order. Setting edits only raise a static flag, so their
 * rebroadcasts and UI refreshes are batched into the next Tick. A file watcher and a quiet-period
 * coroutine reload the config file after outside edits, and OnGUI draws the throne-claim progress
 * bar.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// Both declared dependencies are soft. The plugin loads whether or not they are installed, and
    /// BepInEx only uses them to load those plugins first when they are present.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("caldebex.BiomeLock", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.guilds", BepInDependency.DependencyFlags.SoftDependency)]
    [UsedImplicitly]
    public class ReignOfKingsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModGUID also names the Harmony instance. Through Info.Metadata it also becomes the
        /// ConfigSync identity, so changing it changes both.
        /// </summary>
        internal const string ModGUID = "caldebex.ReignOfKings";
        internal const string ModName = "ReignOfKings";
        internal const string ModVersion = "1.0.5";

        /// <summary>
        /// Assigned first in Awake because BeginConfigSetup and the watcher methods log their
        /// errors through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// These entries are static and internal so other classes can read current values directly.
        /// Each is assigned once during SetupBinds, so none can be read before Awake has run.
        /// </summary>
        internal static ConfigEntry<string> CE_Castle_Biomes;
        internal static ConfigEntry<float> CE_Castle_MinDistance;
        internal static ConfigEntry<float> CE_Castle_MaxDistance;
        internal static ConfigEntry<bool> CE_Area_ShowOnMap;
        internal static ConfigEntry<Color> CE_Area_MapColor;
        internal static ConfigEntry<float> CE_King_ClaimSeconds;
        internal static ConfigEntry<float> CE_King_MinReignMinutes;
        internal static ConfigEntry<float> CE_King_CooldownMinutes;
        internal static ConfigEntry<float> CE_King_AbsenceMinutes;
        internal static ConfigEntry<bool> CE_Dethrone_LeaveArea;
        internal static ConfigEntry<float> CE_Dethrone_LeaveAreaSeconds;
        internal static ConfigEntry<KingDeathMode> CE_Dethrone_Death;
        internal static ConfigEntry<bool> CE_Dethrone_DirectClaim;
        internal static ConfigEntry<float> CE_Dethrone_MaxReignMinutes;
        internal static ConfigEntry<string> CE_Tax_Items;
        internal static ConfigEntry<float> CE_Tax_MaxPercent;
        internal static ConfigEntry<bool> CE_Upkeep_Enabled;
        internal static ConfigEntry<string> CE_Upkeep_Cost;

        private Harmony _harmony;
        /// <summary>
        /// Set by the Config.SettingChanged handler for any entry and consumed by the next Tick.
        /// Several edits within one tick interval therefore cause a single ApplyConfigChange.
        /// </summary>
        private static bool _configChanged;

        // Coalesces a burst of file-system events into a single ConfigFile.Reload, after the file has been quiet this long.
        private const float ConfigReloadQuietSeconds = 0.75f;

        /// <summary>
        /// Stays null if the ConfigSync constructor throws in BeginConfigSetup; Cfg handles that
        /// case with a null-conditional call.
        /// </summary>
        [UsedImplicitly]
        internal static ConfigSync ConfigSync;

        /// <summary>
        /// ServerSync's locking entry. While it is true on the server, entries marked as
        /// synchronized follow the server's values.
        /// </summary>
        [UsedImplicitly]
        private static ConfigEntry<bool> _serverConfigLocked;

        /// <summary>
        /// Watches only this plugin's own .cfg file. It is null when sync setup failed, when
        /// watcher creation threw, or after DisposeConfigWatcher.
        /// </summary>
        [UsedImplicitly]
        private FileSystemWatcher _configWatcher;

        /// <summary>
        /// True from the first accepted file event until the coroutine finishes waiting, so a burst
        /// of events starts only one coroutine.
        /// </summary>
        private bool _reloadScheduled;
        /// <summary>
        /// Time of the latest accepted file event; the coroutine waits until this timestamp is
        /// ConfigReloadQuietSeconds old.
        /// </summary>
        private DateTime _lastCfgWriteUtc = DateTime.MinValue;
        /// <summary>
        /// File events that arrive before this time are dropped; it is set one second past each
        /// successful reload.
        /// </summary>
        private DateTime _ignoreEventsUntilUtc = DateTime.MinValue;

        /// <summary>
        /// The order of steps matters. Log is needed by the setup methods. BeginConfigSetup must
        /// create ConfigSync before SetupBinds, so each Cfg call can register its entry.
        /// EndConfigSetup saves only after all binds exist, because SaveOnConfigSet stays off until
        /// then.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            LocalizationManager.Localizer.Load();

            bool configSyncReady = BeginConfigSetup();

            SetupBinds();

            EndConfigSetup(configSyncReady);

            CastleLocation.Register();

            _harmony = new Harmony(ModGUID);
            _harmony.PatchAll();

            // Application.isBatchMode is true for headless runs started with -batchmode, and then
            // the role is not logged.
            if (!Application.isBatchMode)
                RoKNet.LogRole(RoKNet.IsServer);

            // Any source that sets an entry's value only raises the flag; the real work happens in
            // Tick.
            Config.SettingChanged += (_, _) => _configChanged = true;
            // The first Tick runs TickSeconds after Awake, then again every TickSeconds.
            InvokeRepeating(nameof(Tick), KingServer.TickSeconds, KingServer.TickSeconds);
        }

        private static void ApplyConfigChange()
        {
            // The flag is cleared first. A change raised during the broadcasts or refreshes below
            // sets it again and is handled on the next Tick instead of being lost.
            _configChanged = false;

            // Broadcasts happen only on the server and only once KingData.Loaded is true. Every
            // peer, server or client, still runs the local refreshes below.
            if (RoKNet.IsServer && KingData.Loaded)
            {
                KingNetwork.BroadcastState();
                RealmServer.BroadcastState();
                HuntServer.BroadcastState();
                DecreeServer.BroadcastState();
            }

            TaxStatus.Refresh();
            KingPerks.RefreshMajesty();
            TreasuryMenu.Refresh();
            RealmMenu.Refresh();
        }

        private void Tick()
        {
            // Pending config changes are applied before any subsystem ticks, so this tick already
            // sees the new values.
            if (_configChanged)
                ApplyConfigChange();

            KingServer.Tick();
            KingUpkeep.Tick();
            RealmServer.Tick();
            TaxVault.Tick();
            RoKGuilds.ServerTick();
            HuntServer.Tick();
            DecreeServer.Tick();
            RealmClient.Tick();
            TaxCollector.Tick();
            RoKGuilds.ClientTick();
            CastleMapArea.Verify();
            KingPerks.Tick();
            HuntClient.Tick();
            DecreeClient.Tick();
        }

        /// <summary>
        /// Stop can run here and again from OnDestroy during shutdown, so it has to tolerate a
        /// second call.
        /// </summary>
        private void OnApplicationQuit() => WebhookDiscord.Stop();

        private void OnDestroy()
        {
            // The watcher is disposed first, so no new reload coroutine can be scheduled while the
            // rest is torn down.
            DisposeConfigWatcher();
            WebhookDiscord.Stop();
            RoKDatabase.Close();
        }

        /// <summary>
        /// Each Bind method fills the static ConfigEntry fields of one subsystem, and each relies
        /// on ConfigSync already existing. The numbered section and key prefixes keep the file
        /// ordered, not this call order, because BepInEx writes sections and keys sorted.
        /// </summary>
        private void SetupBinds()
        {
            BindRealmButton();
            BindBiomeLock();
            BindGuilds();
            BindCastle();
            BindRoyalBuilding();
            BindKing();
            BindKingPerks();
            BindDethrone();
            BindTax();
            BindUpkeep();
            BindRealm();
            BindHunt();
            BindDecrees();
            BindChronicle();
            BindWebhooks();
            BindBlessings();
        }

        private void BindCastle()
        {
            CE_Castle_Biomes = Cfg("04 - Castle", "04.01 - Biomes", "Meadows",
                "Biomes where the castle can be generated. Comma-separated.\nAllowed values: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth");
            CE_Castle_MinDistance = Cfg("04 - Castle", "04.02 - MinDistance", 1000f, "Minimum distance (meters) from the world center where the castle can be generated.");
            CE_Castle_MaxDistance = Cfg("04 - Castle", "04.03 - MaxDistance", 2000f, "Maximum distance (meters) from the world center where the castle can be generated.");

            CE_Area_ShowOnMap = Cfg("05 - Castle Area", "05.01 - ShowOnMap", true,
                "If true, the castle area and the royal lands are painted on the map and minimap (hidden under the fog until explored).\nThe castle area itself is fixed: 40 m radius, no building, indestructible pieces and protected world (no mining, chopping, breaking or picking).");
            CE_Area_MapColor = Cfg("05 - Castle Area", "05.02 - MapColor", new Color(0.85f, 0.1f, 0.1f, 0.45f),
                "Color of the castle area on the map. The border is drawn solid; alpha controls the strength of the fill.");

            // The map settings repaint at once. ApplyConfigChange never repaints the castle area
            // itself.
            CE_Area_ShowOnMap.SettingChanged += (_, _) => CastleMapArea.Repaint();
            CE_Area_MapColor.SettingChanged += (_, _) => CastleMapArea.Repaint();
        }

        private void BindKing()
        {
            CE_King_ClaimSeconds = Cfg("07 - King", "07.01 - ClaimSeconds", 30f,
                "Seconds the claimant must stay seated on the throne. Taking damage or standing up cancels the claim.");
            CE_King_MinReignMinutes = Cfg("07 - King", "07.02 - MinReignMinutes", 60f,
                "Minimum reign (minutes). During it the king cannot be challenged to a duel, face a revolt or lose the throne to a direct claim.\nPlayers can only damage the king as the challenger of an active duel.");
            CE_King_CooldownMinutes = Cfg("07 - King", "07.03 - ExKingCooldownMinutes", 120f, "Minutes an ex-king must wait before claiming the throne again.");
            CE_King_AbsenceMinutes = Cfg("07 - King", "07.04 - AbsenceMinutes", 30f, "The king is dethroned after being offline longer than this (minutes). Always active.");
        }

        private void BindDethrone()
        {
            CE_Dethrone_LeaveArea = Cfg("08 - Dethrone", "08.01 - LeaveArea", false,
                "If true, the king is dethroned when leaving the royal lands (castle area + royal ring; only the 40 m castle area if Royal Building is disabled).");
            CE_Dethrone_LeaveAreaSeconds = Cfg("08 - Dethrone", "08.02 - LeaveAreaToleranceSeconds", 10f,
                "Seconds the king can stay outside the royal lands before being dethroned. Not used during a duel (see 11.07 OutOfAreaSeconds).");
            CE_Dethrone_Death = Cfg("08 - Dethrone", "08.03 - Death", KingDeathMode.None,
                "None = death never dethrones. PlayerOnly = only when killed by a player (players can only hurt the king in a duel, where nobody dies). Any = any death, including creatures and falls.");
            CE_Dethrone_DirectClaim = Cfg("08 - Dethrone", "08.04 - DirectClaim", false,
                "If true, players can claim the throne while there is a king (after the minimum reign). If false, only when the throne is vacant.");
            CE_Dethrone_MaxReignMinutes = Cfg("08 - Dethrone", "08.05 - MaxReignMinutes", 0f, "Maximum reign (minutes). 0 = disabled.");
        }

        private void BindTax()
        {
            // The adjacent literals are joined at compile time, so the default is one
            // comma-separated string with no spaces.
            CE_Tax_Items = Cfg("09 - Tax", "09.01 - TaxableItems",
                "CopperOre,TinOre,CopperScrap,IronScrap,IronOre,SilverOre,BlackMetalScrap,FlametalOreNew,FlametalOre," +
                "Wood,FineWood,RoundLog,ElderBark,YggdrasilWood,Blackwood,Coins,Stone,Flint,Resin,Obsidian,Crystal," +
                "Tar,Guck,Chitin,BoneFragments,Feathers,LeatherScraps,DeerHide,TrollHide,WolfPelt,LoxPelt,SurtlingCore," +
                "Amber,AmberPearl,Ruby",
                "Comma-separated item prefab names that are taxed at the source of the drop (mining, trees, destructibles, pickables, creatures).");
            CE_Tax_MaxPercent = Cfg("09 - Tax", "09.02 - MaxPercent", 30f, "Maximum tax rate (percent).");
            // The tax status refreshes immediately here, and again on the next Tick through
            // ApplyConfigChange.
            CE_Tax_MaxPercent.SettingChanged += (_, _) => TaxStatus.Refresh();
        }

        private void BindUpkeep()
        {
            CE_Upkeep_Enabled = Cfg("10 - Upkeep", "10.01 - Enabled", false,
                "If true, the castle upkeep is paid from the vault at the start of every in-game day. If the vault cannot pay, the king goes bankrupt and is dethroned.");
            CE_Upkeep_Cost = Cfg("10 - Upkeep", "10.02 - DailyCost", "Wood:100,Coins:50", "Daily upkeep paid from the vault. Format: Item:Amount,Item:Amount");
        }

        // Creates and registers the sync entry, locked by default. The caller saves after the remaining binds' descriptions are set.
        private bool BeginConfigSetup()
        {
            // Bind writes the file when SaveOnConfigSet is on. Turning it off avoids one write per
            // entry; EndConfigSetup then saves all entries once.
            Config.SaveOnConfigSet = false;

            try
            {
                // CurrentVersion and MinimumRequiredVersion are both this plugin's own version,
                // and ModRequired is set. ServerSync therefore expects peers to run this plugin at
                // exactly that version.
                ConfigSync = new ConfigSync(Info.Metadata.GUID)
                    { DisplayName = Info.Metadata.Name, CurrentVersion = Info.Metadata.Version.ToString(), MinimumRequiredVersion = Info.Metadata.Version.ToString(), ModRequired = true };

                // Bound with Config.Bind rather than Cfg, so it gets no sync suffix and is not
                // added as an ordinary entry. The attribute object hides it from
                // configuration-manager UIs.
                _serverConfigLocked = Config.Bind("01 - General", "LockConfiguration", true,
                    new ConfigDescription("If true, the server locks synchronized configs.",
                        null, new ConfigurationManagerAttributes { Browsable = false }));
                ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

                return true;
            }
            catch (Exception e)
            {
                // On failure Awake still continues. The binds still run (local-only if ConfigSync
                // was never created) and the config is saved, but no file watcher is set up.
                Log.LogError($"[ConfigSync] {e}");
                return false;
            }
        }

        /// <summary>
        /// The single save always happens; the file watcher only when sync setup succeeded.
        /// SaveOnConfigSet is restored either way.
        /// </summary>
        private void EndConfigSetup(bool syncReady)
        {
            Config.Save();

            Config.SaveOnConfigSet = true;

            if (syncReady)
                SetupConfigWatcher();
        }

        protected ConfigEntry<T> Cfg<T>(string section, string key, T defaultValue, string description, bool synced = true)
        {
            // For example, "Maximum tax rate (percent)." becomes "Maximum tax rate (percent).
            // [Synced with Server]". The Realm button position and the webhook toggle pass false
            // and get the other tag.
            var extendedDescription = new ConfigDescription(
                description + (synced ? " [Synced with Server]" : " [Not Synced with Server]")
            );

            ConfigEntry<T> configEntry = Config.Bind(section, key, defaultValue, extendedDescription);

            // Unsynced entries are still registered with ConfigSync. When ConfigSync is null, the
            // null-conditional call yields null and the entry stays a plain local binding.
            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync?.AddConfigEntry(configEntry);

            // With SynchronizedConfig false, ConfigSync knows the entry but each client keeps its
            // own value.
            if (syncedConfigEntry != null)
                syncedConfigEntry.SynchronizedConfig = synced;

            return configEntry;
        }

        private void SetupConfigWatcher()
        {
            // Any previous watcher is disposed first, so calling this again never leaves two
            // watchers raising events.
            DisposeConfigWatcher();
            try
            {
                // The filter is just the file name of this plugin's config inside BepInEx's config
                // folder, and subfolders are excluded.
                _configWatcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(Config.ConfigFilePath))
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    SynchronizingObject = ThreadingHelper.SynchronizingObject
                };

                // Created and Renamed are handled as well as Changed, because a file replaced
                // rather than written in place raises those events instead.
                _configWatcher.Changed += OnConfigFileChanged;
                _configWatcher.Created += OnConfigFileChanged;
                _configWatcher.Renamed += OnConfigFileChanged;

                _configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                // A watcher that fails to start only disables hot reload; the config loaded at
                // startup stays in use.
                Log.LogError($"[ConfigWatcher] {e}");
                _configWatcher = null;
            }
        }

        private void DisposeConfigWatcher()
        {
            if (_configWatcher != null)
            {
                _configWatcher.EnableRaisingEvents = false;
                _configWatcher.Dispose();
                _configWatcher = null;
            }

            // Clearing the flag lets a later watcher schedule a reload. A coroutine that is
            // already waiting finds _configWatcher null once its wait ends, and exits without
            // reloading.
            _reloadScheduled = false;
        }

        /// <summary>
        /// Drops events inside the post-reload window, records the time of every other event, and
        /// starts the coroutine only once per burst. For example, events at 0.0 s, 0.2 s and 0.5 s
        /// start one coroutine, and since the last write was at 0.5 s, the reload comes no earlier
        /// than 1.25 s.
        /// </summary>
        [UsedImplicitly]
        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            if (DateTime.UtcNow < _ignoreEventsUntilUtc)
                return;

            _lastCfgWriteUtc = DateTime.UtcNow;

            if (_reloadScheduled)
                return;

            _reloadScheduled = true;
            StartCoroutine(ReloadConfigAfterQuietPeriod());
        }

        private IEnumerator ReloadConfigAfterQuietPeriod()
        {
            // Checks once per frame. Each new event moves _lastCfgWriteUtc forward and so extends
            // the wait.
            while ((DateTime.UtcNow - _lastCfgWriteUtc).TotalSeconds < ConfigReloadQuietSeconds)
                yield return null;

            // Cleared before reloading, so an event accepted after the watcher is re-enabled
            // schedules a fresh reload instead of being dropped.
            _reloadScheduled = false;

            // Copied locally because the watcher may have been disposed or replaced while the
            // coroutine was waiting.
            FileSystemWatcher watcher = _configWatcher;
            if (watcher == null)
                yield break;

            // Events are off while Reload runs and for one second after it succeeds. File activity
            // that coincides with the reload therefore does not queue another one.
            watcher.EnableRaisingEvents = false;
            try
            {
                Config.Reload();
                _ignoreEventsUntilUtc = DateTime.UtcNow.AddSeconds(1.0);
            }
            catch (Exception e)
            {
                Log.LogError($"[ConfigReload] {e}");
            }
            finally
            {
                // Re-enabled only if it is still the current watcher; a disposed or replaced
                // watcher stays off.
                if (_configWatcher == watcher)
                    watcher.EnableRaisingEvents = true;
            }
        }

        private void BindRoyalBuilding()
        {
            RoyalBuilding.CE_Enabled = Cfg("06 - Royal Building", "06.01 - Enabled", true,
                "If true, a royal ring is reserved around the castle area. Only the king (and optionally his guild) can build there. The castle area itself never allows building. Royal pieces use the vanilla durability and can be damaged normally.");
            RoyalBuilding.CE_RingWidth = Cfg("06 - Royal Building", "06.02 - RingWidth", 40f,
                "Width (meters) of the royal lands: a ring around the castle area where only the royal builders can build.\nThe castle area is fixed at 40 m from the castle center and never allows building, so the ring always starts at 40 m.\nExample: 40 = royal lands from 40 m to 80 m from the castle center.");
            RoyalBuilding.CE_RemoveOnDethrone = Cfg("06 - Royal Building", "06.03 - RemoveOnDethrone", true,
                "If true, every royal piece is removed (without refund, container contents included) when the king loses the throne for any reason.");
            RoyalBuilding.CE_Builders = Cfg("06 - Royal Building", "06.04 - Builders", RoyalBuilders.Guild,
                "King = only the king can build and remove royal pieces.\nGuild = the king and the members of his guild (requires the Guilds mod).");
            RoyalBuilding.CE_BlockWards = Cfg("06 - Royal Building", "06.05 - BlockWards", true,
                "If true, wards of any kind cannot be built in the royal ring, nor outside close enough for their protection radius to reach the castle area or the royal ring. Applies to every player.");
            RoyalBuilding.CE_BlockBeds = Cfg("06 - Royal Building", "06.06 - BlockBeds", true,
                "If true, beds cannot be built in the royal ring.");
            RoyalBuilding.CE_AllowGathering = Cfg("06 - Royal Building", "06.08 - AllowGathering", true,
                "If true, the royal builders can chop trees, mine, break destructibles and pick pickables inside the protected castle area. Terrain changes stay blocked.");

            // Both settings change the painted royal lands. For example, a width of 40 paints the
            // ring from 40 m to 80 m, so the map repaints at once.
            RoyalBuilding.CE_Enabled.SettingChanged += (_, _) => CastleMapArea.Repaint();
            RoyalBuilding.CE_RingWidth.SettingChanged += (_, _) => CastleMapArea.Repaint();
        }

        private void BindBiomeLock()
        {
            RoKBiomeLock.CE_Enabled = Cfg("02 - BiomeLock", "02.01 - Enabled", true,
                "If true and the BiomeLock mod is installed, ores and bars of biomes not yet unlocked cannot be withdrawn from the Royal Treasury.");
            // Refreshes the treasury view at once, as well as through the next Tick.
            RoKBiomeLock.CE_Enabled.SettingChanged += (_, _) => TreasuryMenu.Refresh();
        }

        private void BindGuilds()
        {
            RoKGuilds.CE_Enabled = Cfg("03 - Guilds", "03.01 - Enabled", true,
                "If true and the Guilds mod is installed, the king's guild gets the benefits and limits below.");
            RoKGuilds.CE_TaxPercent = Cfg("03 - Guilds", "03.02 - KingGuildTaxPercent", 50f,
                "Percent of the king's tax rate paid by members of the king's guild. 0 = exempt, 100 = full tax.");
            RoKGuilds.CE_TaxPercent.SettingChanged += (_, _) => TaxStatus.Refresh();
            RoKGuilds.CE_RevoltExclude = Cfg("03 - Guilds", "03.03 - RevoltExcludesKingGuild", true,
                "If true, members of the king's guild cannot vote in a revolt and do not count towards the votes needed.");
            RoKGuilds.CE_BlockChallenges = Cfg("03 - Guilds", "03.04 - BlockKingGuildChallenges", true,
                "If true, members of the king's guild cannot challenge the king to a duel nor claim the throne while he reigns.");
            RoKGuilds.CE_OfficerDeposit = Cfg("03 - Guilds", "03.05 - OfficerDeposit", true,
                "If true, officers (and higher ranks) of the king's guild can open the Royal Treasury to deposit resources.");
            RoKGuilds.CE_OfficerWithdraw = Cfg("03 - Guilds", "03.06 - OfficerWithdraw", false,
                "If true, officers (and higher ranks) of the king's guild can withdraw resources from the Royal Treasury.");
            RoKGuilds.CE_Achievements = Cfg("03 - Guilds", "03.07 - Achievements", true,
                "If true, Reign of Kings achievements progress for the guilds (crowned, reign hours, duels, taxes).");
        }

        private void BindDecrees()
        {
            DecreeRules.CE_DropBonusEnabled = Cfg("14 - Decrees", "14.01 - DropBonusEnabled", true,
                "If true, the king can decree drop bonuses configured in Configs/Decrees/DropBonus/*.cfg.");

            // The number is each decree's key slot within section 14. For example, Peace gets slot
            // 03, while 01 is taken by DropBonusEnabled.
            BindTimedDecree(DecreeRules.Peace, 3, "If true, the king can decree the King's Peace: PvP is forced off for every player, the king's guild included. Royal duels are not affected.");
            BindTimedDecree(DecreeRules.Harvest, 7, "If true, the king can decree a Bountiful Harvest: crops and pickables (berries, mushrooms, thistle...) of every player grow faster.");
            BindTimedDecree(DecreeRules.Weather, 12, "If true, the king can decree weather variations and Mistlands mist removal. Swamp weather and native event overrides are preserved.");
        }

        /// <summary>
        /// Builds the key from the zero-padded slot and the decree Id with its first letter
        /// upper-cased. For an Id "storm" and a slot of 12, the key is "14.12 - StormEnabled". The
        /// decree's folder name is appended to the description. Id must be non-empty, or Substring
        /// throws. Renaming an Id changes the key, so a saved value no longer applies.
        /// </summary>
        private void BindTimedDecree(TimedDecree decree, int first, string description)
            => decree.CE_Enabled = Cfg("14 - Decrees", $"14.{first:00} - {decree.Id.Substring(0, 1).ToUpperInvariant() + decree.Id.Substring(1)}Enabled", true,
                $"{description} Variations: Configs/Decrees/{decree.FolderName}/*.cfg.");

        private void BindHunt()
        {
            HuntRules.CE_Enabled = Cfg("13 - Treasure Hunt", "13.01 - Enabled", true, "If true, the king can launch royal treasure hunts from the Royal Treasury.");
            // The value is stored exactly as entered; this bind applies no clamp.
            HuntRules.CE_AreaRadius = Cfg("13 - Treasure Hunt", "13.06 - AreaRadius", 150f,
                "Radius (meters) of the search area shown on the map, clamped between 60 and 300. The treasure is somewhere inside it, never at the center.");
            HuntRules.CE_Biomes = Cfg("13 - Treasure Hunt", "13.08 - Biomes", "Meadows,BlackForest,Swamp,Mountain,Plains,Mistlands",
                "Biomes the king can choose for a hunt. The treasure can be placed anywhere in the world where the chosen biome is. Comma-separated.\nAllowed values: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth");
            HuntRules.CE_KingGuildCanWin = Cfg("13 - Treasure Hunt", "13.09 - KingGuildCanWin", true, "If true, members of the king's guild can open the treasure chest. The king himself never can.");
        }

        private void BindChronicle()
        {
            ChronicleRules.CE_Enabled = Cfg("15 - Chronicle", "15.01 - Enabled", true,
                "If true, every reign is recorded in the Chronicle of Kings (Realm window and Royal Treasury). Reigns started by an admin are not recorded.");
        }

        private void BindKingPerks()
        {
            // The perk keys continue section "07 - King" after the 07.04 key from BindKing, which
            // runs first.
            KingPerks.CE_Majesty = Cfg("07 - King", "07.05 - Majesty", true,
                "If true, the king gets the Majesty status effect while he reigns (removed when he loses the throne). It works anywhere, except during a duel.");
            KingPerks.CE_MajestyHealthRegen = Cfg("07 - King", "07.06 - MajestyHealthRegenPercent", 15f, "Health regeneration bonus (percent) of the Majesty.");
            KingPerks.CE_MajestyStaminaRegen = Cfg("07 - King", "07.07 - MajestyStaminaRegenPercent", 15f, "Stamina regeneration bonus (percent) of the Majesty.");
            KingPerks.CE_ThroneRested = Cfg("07 - King", "07.08 - ThroneRested", true,
                "If true, the king gets the vanilla Rested effect while seated on the throne. Nobody else gets it.");
            KingPerks.CE_ThroneRestedMinutes = Cfg("07 - King", "07.09 - ThroneRestedMinutes", 10f, "Duration (minutes) of the Rested effect after the king stands up from the throne.");
            KingPerks.CE_Title = Cfg("07 - King", "07.10 - KingTitle", true,
                "If true, other players see the king's name as \"King <name>\" above his head, on his hover text and on the map.");
            KingPerks.CE_Aura = Cfg("07 - King", "07.11 - RoyalAura", true,
                "If true, members of the king's guild near the king get the Royal Aura status effect (requires the Guilds mod). The king himself does not get it.");
            KingPerks.CE_AuraRadius = Cfg("07 - King", "07.12 - RoyalAuraRadius", 20f, "Distance (meters) from the king where his guild members get the Royal Aura.");
            KingPerks.CE_AuraHealthRegen = Cfg("07 - King", "07.13 - RoyalAuraHealthRegenPercent", 5f, "Health regeneration bonus (percent) of the Royal Aura.");
            KingPerks.CE_AuraStaminaRegen = Cfg("07 - King", "07.14 - RoyalAuraStaminaRegenPercent", 5f, "Stamina regeneration bonus (percent) of the Royal Aura.");
        }

        private void BindRealm()
        {
            RealmRules.CE_Duel_Enabled = Cfg("11 - Duel", "11.01 - Enabled", true, "If true, players can challenge the king to a duel.");
            RealmRules.CE_Duel_ArrivalSeconds = Cfg("11 - Duel", "11.02 - KingArrivalSeconds", 120f,
                "Seconds both duelists have to enter the royal lands after the challenge. If the challenger does not arrive, the king wins; if only the king does not arrive, he loses the throne (walkover).");
            RealmRules.CE_Duel_DurationSeconds = Cfg("11 - Duel", "11.03 - DurationSeconds", 300f, "Maximum duel duration. If nobody dies in time, the king keeps the throne.");
            RealmRules.CE_Duel_LoserCooldownMinutes = Cfg("11 - Duel", "11.04 - LoserCooldownMinutes", 60f, "Minutes a defeated challenger must wait to challenge again.");
            RealmRules.CE_Duel_GlobalCooldownMinutes = Cfg("11 - Duel", "11.05 - GlobalCooldownMinutes", 30f, "Minutes after any duel before a new duel can be requested by anyone.");
            RealmRules.CE_Duel_Fee = Cfg("11 - Duel", "11.06 - EntryFee", "Coins:200", "Entry fee paid by the challenger from the inventory to the royal vault. Format: Item:Amount,Item:Amount. Empty = free.");
            RealmRules.CE_Duel_OutOfAreaSeconds = Cfg("11 - Duel", "11.07 - OutOfAreaSeconds", 10f,
                "Seconds a duelist (king or challenger) can stay outside the royal lands during the duel. Not returning in time loses the duel.");

            RealmRules.CE_Revolt_Enabled = Cfg("12 - Revolt", "12.01 - Enabled", true, "If true, players can start a revolt vote to dethrone the king.");
            RealmRules.CE_Revolt_VotePercent = Cfg("12 - Revolt", "12.02 - VotePercent", 60f, "Percent of the online players (king excluded) that must support the revolt.");
            RealmRules.CE_Revolt_MinPlayers = Cfg("12 - Revolt", "12.03 - MinPlayers", 5, "Minimum online players (king included) required to start a revolt.");
            RealmRules.CE_Revolt_DurationMinutes = Cfg("12 - Revolt", "12.04 - DurationMinutes", 10f, "Minutes the revolt vote stays open.");
            RealmRules.CE_Revolt_CooldownMinutes = Cfg("12 - Revolt", "12.05 - CooldownMinutes", 60f, "Minutes after a revolt ends before a new one can start.");
        }

        private void BindBlessings()
        {
            // Keys are numbered by position in TreasuryBlessings.Defs: the first def gets 17.01,
            // the second 17.02. Because the key holds both the number and the Id, reordering Defs
            // changes each key string. BepInEx then binds them as new entries defaulting to true,
            // and the old lines stop applying.
            int i = 1;
            foreach (TreasuryBlessingDef def in TreasuryBlessings.Defs)
            {
                // The ConfigEntry is stored on the def object itself, not in a static field of
                // this plugin.
                def.Enabled = Cfg("17 - Blessings", $"17.{i:00} - {def.Id}Enabled", true,
                    $"If true, the king can grant variations with Type = {def.Id} configured in Configs/Blessings/*.cfg to every online player.");
                i++;
            }
        }

        /// <summary>
        /// True while the inventory, the menu or the console is showing; the claim bar is hidden
        /// then.
        /// </summary>
        private static bool UiBlocking() => InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible();

        /// <summary>
        /// Unity can call OnGUI several times per frame for different events, so drawing happens on
        /// each call. GUI.DrawTexture only paints during the repaint event.
        /// </summary>
        private void OnGUI()
        {
            // The bar shows only while KingClient.ClaimAccepted is true.
            if (!KingClient.ClaimAccepted || UiBlocking())
                return;

            DrawClaimBar(KingClient.ClaimProgress);
        }

        private static void DrawClaimBar(float progress)
        {
            // Sizes are authored for a 1080-pixel-high screen and scaled from it. At 2160 px,
            // scale is 2, so the bar is 520 x 16 and the border is 4.
            float scale = Screen.height / 1080f;
            float barW = 260f * scale;
            float barH = 8f * scale;
            // Centered horizontally; the bar sits 42 scaled pixels below the vertical center of
            // the screen.
            float x = (Screen.width - barW) / 2f;
            float y = Screen.height / 2f + 42f * scale;

            Color old = GUI.color;
            try
            {
                // The border is at least one pixel, so it stays visible on small screens. At 360
                // px high, scale is about 0.33 and the border is 1.
                float border = Mathf.Max(1f, 2f * scale);
                GUI.color = new Color(0f, 0f, 0f, 0.85f);
                // Each layer is drawn over the previous one: a black frame two borders wide, a
                // light frame one border wide, then the dark track. At 1080p these are 268x16,
                // 264x12 and 260x8.
                GUI.DrawTexture(new Rect(x - border * 2f, y - border * 2f, barW + border * 4f, barH + border * 4f), Texture2D.whiteTexture);
                GUI.color = new Color(0.85f, 0.85f, 0.85f, 0.9f);
                GUI.DrawTexture(new Rect(x - border, y - border, barW + border * 2f, barH + border * 2f), Texture2D.whiteTexture);
                GUI.color = new Color(0.12f, 0.12f, 0.12f, 0.9f);
                GUI.DrawTexture(new Rect(x, y, barW, barH), Texture2D.whiteTexture);
                // The fill width is proportional to progress. For example, 0.5 at 1080p fills 130
                // of the 260 pixels; progress is used as passed in.
                float fillW = barW * progress;
                GUI.color = new Color(0.92f, 0.92f, 0.92f, 1f);
                GUI.DrawTexture(new Rect(x, y, fillW, barH), Texture2D.whiteTexture);
                GUI.color = Color.white;
                // A thin white strip along the top of the fill, at least one pixel tall.
                GUI.DrawTexture(new Rect(x, y, fillW, Mathf.Max(1f, scale)), Texture2D.whiteTexture);
            }
            finally
            {
                // Restoring the color keeps later IMGUI drawing from being tinted, even if a draw
                // call throws.
                GUI.color = old;
            }
        }

        private void BindRealmButton()
        {
            // Passes synced false, so each player keeps their own button position, and a change
            // moves the button at once.
            RealmButton.CE_Position = Cfg("01 - General", "01.01 - RealmButtonPosition", RealmButton.DefaultPosition,
                "Position of the Realm button on the screen (pixels from the left edge, vertical offset from the center).\nChanged in game with Ctrl + click and drag while the cursor is free. Local to each player.", false);
            RealmButton.CE_Position.SettingChanged += (_, _) => RealmButton.ApplyPosition();
        }

        /// <summary>
        /// Also unsynced, so each instance reads its own toggle.
        /// </summary>
        private void BindWebhooks() => WebhookRules.CE_Enabled = Cfg("16 - Webhooks", "16.01 - Enabled", false,
            "Send realm events to Discord. Configure links, messages and titles in ReignOfKings/DiscordWebhooks/webhooks.cfg. Server only.", false);

        /// <summary>
        /// Mirrors the attribute class that configuration-manager plugins read by field name. Only
        /// Browsable is set, which hides the lock entry.
        /// </summary>
        [UsedImplicitly]
        private sealed class ConfigurationManagerAttributes
        {
            public bool? Browsable = false;
        }
    }
}
