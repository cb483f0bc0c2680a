// Small working replacement of the ServerSync library: the server's values of synced config entries reach each client
// when it connects and whenever they change; while the server's locking entry is on, a client's own edits of them are
// put back to the server's values. Unsynced entries stay each player's own. Server values are applied without
// saving, so a client's config file keeps its own values.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig = true;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }
        public override ConfigEntryBase BaseConfig => SourceConfig;
    }

    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        private readonly List<OwnConfigEntryBase> m_entries = new List<OwnConfigEntryBase>();
        private OwnConfigEntryBase m_lock;
        private readonly Dictionary<OwnConfigEntryBase, string> m_serverValues = new Dictionary<OwnConfigEntryBase, string>();
        private bool m_serverLocked;
        private bool m_applying;

        private string RpcName => "ServerSync_" + Name;

        public ConfigSync(string name)
        {
            Name = name;
            ZNet.PeerConnected += OnNewConnection;
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var entry = new SyncedConfigEntry<T>(configEntry);
            m_entries.Add(entry);
            configEntry.SettingChanged += (_, _) => OnChanged(entry);
            return entry;
        }

        /// <summary>The entry that, on the server, decides whether clients must keep the synced values.</summary>
        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            var entry = AddConfigEntry(lockingConfig);
            m_lock = entry;
            return entry;
        }

        private void OnNewConnection(ZNet net, ZNetPeer peer)
        {
            if (net.IsServer()) peer.m_rpc.Invoke(RpcName, Package());
            else peer.m_rpc.Register<ZPackage>(RpcName, Receive);
        }

        private void OnChanged(OwnConfigEntryBase entry)
        {
            var net = ZNet.instance;
            if (m_applying || net == null || !entry.SynchronizedConfig) return;
            if (net.IsServer())
            {
                var pkg = Package();
                foreach (var peer in net.GetPeers()) peer.m_rpc.Invoke(RpcName, pkg);
            }
            // Put back after the local set (and its save) is done, so the file keeps the player's own value.
            else if (m_serverLocked && entry != m_lock && m_serverValues.TryGetValue(entry, out var value))
                Engine.RunOnMainThread(() => Apply(entry, value));
        }

        private ZPackage Package()
        {
            var pkg = new ZPackage();
            pkg.Write(CurrentVersion ?? "");
            pkg.Write(MinimumRequiredVersion ?? "");
            pkg.Write(m_lock != null && Convert.ToBoolean(m_lock.BaseConfig.BoxedValue));
            var synced = m_entries.Where(e => e.SynchronizedConfig && e != m_lock).ToList();
            pkg.Write(synced.Count);
            foreach (var e in synced)
            {
                pkg.Write(e.BaseConfig.Definition.Section);
                pkg.Write(e.BaseConfig.Definition.Key);
                pkg.Write(e.BaseConfig.GetSerializedValue());
            }
            return pkg;
        }

        private void Receive(ZRpc rpc, ZPackage pkg)
        {
            string version = pkg.ReadString(), minimum = pkg.ReadString();
            if (ModRequired && (Older(version, MinimumRequiredVersion) || Older(CurrentVersion, minimum)))
            {
                Debug.LogError($"[ServerSync] {DisplayName ?? Name}: server has version {version} (needs {minimum}), this client {CurrentVersion} (needs {MinimumRequiredVersion}); config not synced.");
                return;
            }
            m_serverLocked = pkg.ReadBool();
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                string section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                var entry = m_entries.FirstOrDefault(e => e.BaseConfig.Definition.Section == section && e.BaseConfig.Definition.Key == key);
                if (entry == null || !entry.SynchronizedConfig || entry == m_lock) continue;
                m_serverValues[entry] = value;
                Apply(entry, value);
            }
        }

        private void Apply(OwnConfigEntryBase entry, string value)
        {
            var config = entry.BaseConfig;
            if (config.GetSerializedValue() == value) return;
            bool save = config.ConfigFile.SaveOnConfigSet;
            m_applying = true;
            config.ConfigFile.SaveOnConfigSet = false;
            try { config.SetSerializedValue(value); }
            finally
            {
                config.ConfigFile.SaveOnConfigSet = save;
                m_applying = false;
            }
        }

        private static bool Older(string version, string minimum) =>
            Version.TryParse(version, out var v) && Version.TryParse(minimum, out var m) && v < m;
    }
}
