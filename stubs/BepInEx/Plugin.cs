// Stand-in for BepInEx's plug-in side: BaseUnityPlugin, the plug-in attributes, PluginInfo, Paths and ThreadingHelper.
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>
        /// Only the flag form exists in this stub, whereas BepInEx also accepts a minimum version
        /// and skips the plug-in when the installed dependency is older.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        internal Type Type;
        internal BepInDependency[] Dependencies = Array.Empty<BepInDependency>();
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) || info.Type != GetType())
                info = new PluginInfo { Metadata = meta, Type = GetType(), Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }

    /// <summary>Folders under the host's root: &lt;root&gt;/BepInEx/{config,plugins}.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>
        /// This method exists only in the stub, whereas BepInEx sets these paths itself at startup
        /// from the game's location.
        /// </summary>
        public static void SetRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThreadInvoker();

        /// <summary>Runs calls on the Unity main thread (the thread that first used it), through Engine.RunOnMainThread.</summary>
        private sealed class MainThreadInvoker : ISynchronizeInvoke
        {
            private readonly Thread _main = Thread.CurrentThread;
            public bool InvokeRequired => Thread.CurrentThread != _main;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                var task = new Task<object>(() => method.DynamicInvoke(args));
                if (!InvokeRequired) task.RunSynchronously();
                else Engine.RunOnMainThread(() =>
                {
                    task.RunSynchronously();
                    if (task.IsFaulted) Debug.LogException(task.Exception.InnerException);
                });
                return task;
            }

            public object EndInvoke(IAsyncResult result) => ((Task<object>)result).GetAwaiter().GetResult();
            public object Invoke(Delegate method, object[] args) => EndInvoke(BeginInvoke(method, args));
        }
    }
}
