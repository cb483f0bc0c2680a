/*
 * Wires the mod into the game's logging, audio, storage and networking. RoKRoleLog is passed as
 * log data so the transpiled console listener can color it by role; RoKAudio routes bundle sound
 * prefabs to the game's SFX mixer group and plays them at the local player; RoKDatabase keeps one
 * document per LiteDB collection, opened lazily and only on a server with a world. The Harmony
 * patches register RPC handlers per connection by role, push current state once a peer's info
 * arrives, save before shutdown, and refresh effects when the local player spawns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LiteDB;
using UnityEngine;
using BepInEx.Logging;
using UnityEngine.Audio;

namespace ReignOfKings
{
    /// <summary>
    /// ToString returns the prebuilt message so the log line reads normally, while the console
    /// color patch reads Color from the same object.
    /// </summary>
    internal sealed class RoKRoleLog
    {
        internal RoKRoleLog(bool server)
        {
            // Servers log in green, clients in cyan; the timestamp is local time taken when the
            // object is built.
            Color = server ? ConsoleColor.Green : ConsoleColor.Cyan;
            _message = "[" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "] [caldebex.ReignOfKings] ReignOfKings Working As: " + (server ? "Server" : "Client");
        }

        public override string ToString()
        {
            return _message;
        }

        internal readonly ConsoleColor Color;

        private readonly string _message;
    }

    internal static class RoKAudio
    {
        /// <summary>
        /// Skipped in batch mode. A different bundle clears the prefab cache and the applied mixer
        /// so sources are routed again; passing the same bundle only retries routing.
        /// </summary>
        internal static void Initialize(AssetBundle bundle)
        {
            if (Application.isBatchMode || bundle == null)
            {
                return;
            }
            if (_bundle != bundle)
            {
                _bundle = bundle;
                _appliedMixer = null;
                _prefabs.Clear();
            }
            Apply();
        }
        internal static void Register(ZRpc rpc)
        {
            // The RPC carries only a prefab name, so the sound plays at the receiving client's own
            // player position, and not at all without a local player.
            rpc.Register<string>(RpcSfx, delegate(ZRpc _, string prefabName)
            {
                PlayLocal(prefabName);
            });
        }
        internal static void PlayLocal(string prefabName)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null)
            {
                Play(prefabName, localPlayer.transform.position);
            }
        }
        internal static void Send(ZRpc rpc, string prefabName)
        {
            if (rpc != null)
            {
                rpc.Invoke(RpcSfx, prefabName);
                return;
            }
            PlayLocal(prefabName);
        }
        internal static void Broadcast(string prefabName)
        {
            ZNet instance = ZNet.instance;
            if (instance == null || !instance.IsServer())
            {
                return;
            }
            RoKNet.Broadcast(RpcSfx, prefabName);
            if (!instance.IsDedicated())
            {
                PlayLocal(prefabName);
            }
        }
        internal static void Play(string prefabName, Vector3 position)
        {
            if (Application.isBatchMode)
            {
                return;
            }
            Apply();
            if (!_prefabs.TryGetValue(prefabName, out GameObject prefab))
            {
                prefab = _bundle != null ? _bundle.LoadAsset<GameObject>(prefabName) : null;
                // Failed lookups are cached as null too, so a missing prefab is warned about once
                // and not reloaded on each call.
                _prefabs[prefabName] = prefab;
                if (prefab == null)
                {
                    ReignOfKingsPlugin.Log.LogWarning("[Audio] Sound prefab not found: " + prefabName);
                }
            }
            if (prefab == null)
            {
                return;
            }
            // Instantiating under an inactive holder keeps the copy inactive in the hierarchy
            // until it is moved to the scene root with its world position kept; the emptied holder
            // is then destroyed.
            GameObject holder = new GameObject("RoK_AudioHolder");
            holder.SetActive(false);
            GameObject sound = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity, holder.transform);
            sound.transform.SetParent(null, true);
            UnityEngine.Object.Destroy(holder);
        }
        /// <summary>
        /// Sets every AudioSource in every GameObject of the bundle to output to the master mixer's
        /// SFX group, once per mixer. If the bundle, AudioMan, mixer or group is missing it returns
        /// without recording the mixer, so a later call tries again.
        /// </summary>
        private static void Apply()
        {
            if (Application.isBatchMode)
            {
                return;
            }
            AudioMan instance = AudioMan.instance;
            if (_bundle == null || instance == null)
            {
                return;
            }
            AudioMixer mixer = instance.m_masterMixer;
            if (mixer == null || mixer == _appliedMixer)
            {
                return;
            }
            AudioMixerGroup sfxGroup = null;
            foreach (AudioMixerGroup group in mixer.FindMatchingGroups(SfxGroup))
            {
                // Among the groups matching the search path, only one named exactly SFX is taken.
                if (group != null && group.name == SfxGroup)
                {
                    sfxGroup = group;
                    break;
                }
            }
            if (sfxGroup == null)
            {
                return;
            }
            foreach (GameObject audioPrefab in _bundle.LoadAllAssets<GameObject>())
            {
                if (audioPrefab != null)
                {
                    AudioSource[] sources = audioPrefab.GetComponentsInChildren<AudioSource>(true);
                    for (int i = 0; i < sources.Length; i++)
                    {
                        sources[i].outputAudioMixerGroup = sfxGroup;
                    }
                }
            }
            // Recorded only after routing succeeded, which is what makes later calls with the same
            // mixer return early.
            _appliedMixer = mixer;
        }

        internal const string RpcSfx = "RoK_Sfx";

        private const string SfxGroup = "SFX";

        private static AssetBundle _bundle;

        private static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        private static AudioMixer _appliedMixer;

        /// <summary>
        /// Routes the sounds once AudioMan exists, covering a bundle that was set before audio
        /// started.
        /// </summary>
        [HarmonyPatch(typeof(AudioMan), "Awake")]
        private static class AudioMan_Awake_Audio
        {
            private static void Postfix()
            {
                Apply();
            }
        }        
    }

    internal static class RoKDatabase
    {
        /// <summary>
        /// Each collection holds one document with id 1. A missing document yields a fresh T, while
        /// any failure, including Open refusing to run off a server world, is logged and yields
        /// null, so callers must tell null apart from empty data.
        /// </summary>
        internal static T Load<T>(string collection, string tag) where T : class, new()
        {
            try
            {
                return Open().GetCollection<T>(collection, BsonAutoId.ObjectId).FindById(1) ?? new T();
            }
            catch (Exception ex)
            {
                ReignOfKingsPlugin.Log.LogError("[" + tag + "] Failed to load database collection " + collection + ": " + ex.Message);
                return null;
            }
        }

        internal static bool Save<T>(string collection, T data, string tag) where T : class
        {
            try
            {
                Open().GetCollection<T>(collection, BsonAutoId.ObjectId).Upsert(1, data);
                return true;
            }
            catch (Exception ex)
            {
                ReignOfKingsPlugin.Log.LogError("[" + tag + "] Failed to save database collection " + collection + ": " + ex.Message);
                return false;
            }
        }

        internal static void Close()
        {
            // The field is cleared before Dispose, so even if disposing throws, the next Open
            // starts a new connection.
            LiteDatabase database = _database;
            _database = null;
            try
            {
                database?.Dispose();
            }
            catch (Exception ex)
            {
                ReignOfKingsPlugin.Log.LogError("[Database] Failed to close: " + ex.Message);
            }
        }

        private static LiteDatabase Open()
        {
            // Throws instead of opening on clients or before a world exists; Load and Save turn
            // this into their failure result.
            if (!RoKNet.IsServer || ZNet.m_world == null)
            {
                throw new InvalidOperationException("Database access requires an active server world.");
            }
            if (_database != null)
            {
                return _database;
            }
            Directory.CreateDirectory(RoKPaths.SavedDataFolder);
            // A missing file is allowed and LiteDB creates it, but an existing file under 8192
            // bytes is rejected rather than opened.
            if (File.Exists(RoKPaths.DatabaseFile) && new FileInfo(RoKPaths.DatabaseFile).Length < 8192L)
            {
                throw new InvalidDataException("Existing database is empty or truncated.");
            }
            _database = new LiteDatabase(new ConnectionString
            {
                Filename = RoKPaths.DatabaseFile
            }, Mapper);
            return _database;
        }

        private static readonly BsonMapper Mapper = new BsonMapper()
        {
            EmptyStringToNull = false,
            TrimWhitespace = false
        };      

        private static LiteDatabase _database;        
    }

    [HarmonyPatch(typeof(ConsoleLogListener), "LogEvent")]
    internal static class ConsoleLogListener_LogEvent_RoleColor
    {
        /// <summary>
        /// Replaces each call to GetConsoleColor(level) with Color(level, eventArgs): the level is
        /// already on the stack, Ldarg_2 pushes the event args, and labels and exception blocks
        /// move to that new first instruction so jumps and try regions still reach it.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo original = AccessTools.Method(typeof(LogLevelExtensions), "GetConsoleColor");
            MethodInfo replacement = AccessTools.Method(typeof(ConsoleLogListener_LogEvent_RoleColor), "Color");
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(original))
                {
                    CodeInstruction loadArgs = new CodeInstruction(OpCodes.Ldarg_2);
                    loadArgs.MoveLabelsFrom(instruction);
                    loadArgs.MoveBlocksFrom(instruction);
                    yield return loadArgs;
                    yield return new CodeInstruction(OpCodes.Call, replacement);
                }
                else
                {
                    yield return instruction;
                }
            }
        }

        /// <summary>
        /// Only entries from this plugin's log whose data is a RoKRoleLog get the role color;
        /// everything else keeps the level's usual color.
        /// </summary>
        private static ConsoleColor Color(LogLevel level, LogEventArgs eventArgs)
        {
            if (eventArgs.Source == ReignOfKingsPlugin.Log)
            {
                RoKRoleLog roleLog = eventArgs.Data as RoKRoleLog;
                if (roleLog != null)
                {
                    return roleLog.Color;
                }
            }
            return level.GetConsoleColor();
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ZNet_OnNewConnection_Register
    {
        /// <summary>
        /// Handlers are registered on each new peer's rpc. A server registers handlers for client
        /// requests; a client registers handlers for server pushes such as castle state, notices
        /// and sounds.
        /// </summary>
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer())
            {
                peer.m_rpc.Register<ZPackage>("RoK_CastleCommand", CastleCommand.RPC_Command);
                KingServer.Register(peer.m_rpc);
                TaxVault.Register(peer.m_rpc);
                TreasuryServer.Register(peer.m_rpc);
                AdminCommands.Register(peer.m_rpc);
                RealmServer.Register(peer.m_rpc);
                HuntServer.Register(peer.m_rpc);
                ChronicleServer.Register(peer.m_rpc);
                return;
            }
            peer.m_rpc.Register<ZPackage>("RoK_CastleState", CastleNetwork.RPC_State);
            peer.m_rpc.Register<ZPackage>("RoK_Notice", RoKMessages.RPC_Notice);
            RoKAudio.Register(peer.m_rpc);
            KingNetwork.RegisterClient(peer.m_rpc);
            TreasuryClient.Register(peer.m_rpc);
            RealmClient.Register(peer.m_rpc);
            HuntClient.Register(peer.m_rpc);
            ChronicleClient.Register(peer.m_rpc);
            DecreeClient.Register(peer.m_rpc);
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ZNet_RPC_PeerInfo_SendState
    {
        /// <summary>
        /// Once a known peer has sent its info, the server pushes the current castle, king,
        /// treasury, realm, hunt and decree state to that peer alone.
        /// </summary>
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer())
            {
                return;
            }
            if (__instance.GetPeer(rpc) == null)
            {
                return;
            }
            CastleNetwork.SendState(rpc);
            KingNetwork.SendState(rpc);
            KingServer.OnPeerJoined(rpc);
            TreasuryServer.SendActiveBonuses(rpc);
            RealmServer.SendState(rpc);
            HuntServer.SendState(rpc);
            DecreeServer.SendState(rpc);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class ZNet_Shutdown_Save
    {
        /// <summary>
        /// Pending tax data is flushed on every machine; guilds, king data (only if it was loaded)
        /// and the tax vault are saved only on a server, all before ZNet shuts down.
        /// </summary>
        private static void Prefix()
        {
            TaxCollector.Flush();
            if (!RoKNet.IsServer)
            {
                return;
            }
            RoKGuilds.Flush();
            if (KingData.Loaded)
            {
                KingData.Save();
            }
            TaxVault.Save();
        }

        /// <summary>
        /// A Harmony finalizer runs after Shutdown even when it throws, so the database connection
        /// is closed in every case.
        /// </summary>
        private static void Finalizer()
        {
            RoKDatabase.Close();
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_Effects
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn refreshes the tax, majesty and treasury effects;
            // spawns of other players are ignored.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            TaxStatus.Refresh();
            KingPerks.RefreshMajesty();
            TreasuryClient.OnSpawned();
        }
    }

}
