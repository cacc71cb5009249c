// Stand-in for BepInEx 6's chainloader for IL2CPP games: loads every plug-in assembly under
// BepInEx/plugins and the plug-ins the host hands it, orders them by BepInDependency, and for each
// makes its PluginInfo, log source and config file, then calls Load().
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public abstract class BaseChainloader
    {
        protected static readonly ManualLogSource Log = new("BepInEx");
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        public void Execute(params Type[] handed)
        {
            var types = new List<Type>(handed);
            foreach (var file in Directory.EnumerateFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                // Unlike BepInEx, which reads plug-in metadata with Mono.Cecil before loading
                // anything, this loads every DLL and reflects over its types.
                try { types.AddRange(Assembly.LoadFrom(file).GetTypes().Where(IsPlugin)); }
                catch (Exception e) { Log.LogWarning($"Skipping {Path.GetFileName(file)}: {e.GetType().Name} {e.Message}"); }
            }
            var byGuid = new Dictionary<string, Type>();
            // A repeated GUID keeps the first type found, handed types first; BepInEx keeps the
            // highest version instead.
            foreach (var t in types) byGuid.TryAdd(t.GetCustomAttribute<BepInPlugin>().GUID, t);
            var done = new HashSet<string>();
            foreach (var guid in byGuid.Keys.OrderBy(g => g, StringComparer.Ordinal)) Start(guid, byGuid, done);
        }

        private static bool IsPlugin(Type t) =>
            !t.IsAbstract && typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null;

        // Dependencies first; a hard dependency that is missing keeps the plug-in from loading.
        private bool Start(string guid, Dictionary<string, Type> byGuid, HashSet<string> done)
        {
            if (!done.Add(guid)) return Plugins.ContainsKey(guid);
            var type = byGuid[guid];
            foreach (var dep in type.GetCustomAttributes<BepInDependency>())
            {
                bool there = byGuid.ContainsKey(dep.DependencyGUID) && Start(dep.DependencyGUID, byGuid, done);
                if (!there && dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                {
                    Log.LogError($"{guid} needs {dep.DependencyGUID}, which is not loaded; skipped");
                    return false;
                }
            }
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
            Plugins[guid] = info;
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            try
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                info.Instance = plugin;
                plugin.Load();
            }
            catch (Exception e) { Log.LogError($"Error loading [{meta.Name}]: {e}"); }
            return true;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public class IL2CPPChainloader : Bootstrap.BaseChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
    }

    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), $"{meta.Name} v{meta.Version}");
        }

        public abstract void Load();

        /// <summary>Makes the component through its pointer constructor and hands it to Unity's frame loop.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            // BepInEx registers the type with the class injector when needed and puts it on a
            // hidden, persistent GameObject; here no GameObject is made.
            var component = (T)Activator.CreateInstance(typeof(T), ClassInjector.DerivedConstructorPointer<T>());
            PlayerLoop.Add(component);
            return component;
        }
    }
}
