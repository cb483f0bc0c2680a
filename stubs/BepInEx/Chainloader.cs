// Stand-in for BepInEx's chainloader: loads the plug-in assemblies and starts their plug-ins on one manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        private static string[] _dlls = Array.Empty<string>();
        private static bool _resolving;
        private static ManualLogSource Log => Logging.Logger.Internal;

        /// <summary>Loads every *.dll under Paths.PluginPath and creates its plug-ins, dependencies first.</summary>
        public static void Start()
        {
            _dlls = Directory.Exists(Paths.PluginPath) ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories) : Array.Empty<string>();
            if (!_resolving)
            {
                _resolving = true;
                AssemblyLoadContext.Default.Resolving += (ctx, name) =>
                    _dlls.Where(f => Path.GetFileNameWithoutExtension(f).Equals(name.Name, StringComparison.OrdinalIgnoreCase))
                        .Select(ctx.LoadFromAssemblyPath).FirstOrDefault();
            }

            var found = new Dictionary<string, PluginInfo>();
            foreach (var dll in _dlls)
            {
                foreach (var type in PluginTypes(dll))
                {
                    var info = new PluginInfo
                    {
                        Metadata = type.GetCustomAttribute<BepInPlugin>(), Type = type, Location = dll,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray()
                    };
                    // Of several plug-ins with one GUID this stub keeps whichever file was scanned
                    // first, whereas BepInEx keeps the highest version and skips the others with a
                    // warning.
                    if (found.ContainsKey(info.Metadata.GUID) || PluginInfos.ContainsKey(info.Metadata.GUID))
                        Log.LogWarning($"Skipping [{info}] because a plug-in with GUID {info.Metadata.GUID} is already loaded");
                    else found[info.Metadata.GUID] = info;
                }
            }
            Log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");

            var order = new List<PluginInfo>();
            var seen = new HashSet<string>();
            void Visit(PluginInfo p)
            {
                if (!seen.Add(p.Metadata.GUID)) return;
                foreach (var d in p.Dependencies)
                    if (found.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                order.Add(p);
            }
            foreach (var p in found.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p);

            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var p in order)
            {
                // Only the presence of hard dependencies is checked here, whereas BepInEx also
                // skips a plug-in whose dependency is older than the required minimum version, or
                // that is marked incompatible with a loaded plug-in.
                var missing = p.Dependencies.Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)
                    && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{p}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{p}]");
                PluginInfos[p.Metadata.GUID] = p;
                try { ManagerObject.AddComponent(p.Type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(p.Metadata.GUID);
                    Log.LogError($"Error loading [{p}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// <summary>Destroys the plug-ins and forgets them (for in-process tests that start from a fresh world).</summary>
        public static void Reset()
        {
            if (ManagerObject) UnityEngine.Object.Destroy(ManagerObject);
            PluginInfos.Clear();
            ManagerObject = null;
        }

        private static IEnumerable<Type> PluginTypes(string dll)
        {
            Type[] types;
            try
            {
                // Every dll is loaded here to look for plug-in types, whereas BepInEx first reads
                // the files with Mono.Cecil and loads only the assemblies that declare plug-ins.
                var name = AssemblyName.GetAssemblyName(dll);
                var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name)
                    ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(dll));
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            }
            catch (BadImageFormatException) { yield break; }
            catch (Exception e)
            {
                Log.LogWarning($"Could not load {Path.GetFileName(dll)}: {e.Message}");
                yield break;
            }
            foreach (var t in types)
                if (t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false))
                    yield return t;
        }
    }
}
