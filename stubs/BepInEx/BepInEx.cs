// Stand-in for BepInEx 6: the plug-in attributes, PluginInfo and the folders of a game's BepInEx layout.
using System;
using System.IO;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version stays the raw string here; BepInEx parses it into a version object.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx sets these folders from the game during preloading; here they stay unset until
        /// SetGameRoot runs.
        /// </summary>
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Points every path at a game folder and makes its BepInEx layout.</summary>
        public static void SetGameRoot(string folder)
        {
            GameRootPath = Path.GetFullPath(folder);
            foreach (var dir in new[] { PluginPath, CachePath, ConfigPath }) Directory.CreateDirectory(dir);
        }
    }
}
