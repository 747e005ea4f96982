// Stand-in for BepInEx 5's plugin API (BepInEx.dll): BaseUnityPlugin, the plugin attributes, PluginInfo and Paths.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>A plugin: a MonoBehaviour that the chainloader adds to its manager object.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = BepInPlugin.From(GetType())
                ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            // The chainloader registers the info before it creates the component.
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) && info.Instance == null)
                info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : new Version(0, 0);
        }

        internal static BepInPlugin From(Type type) =>
            (BepInPlugin)GetCustomAttribute(type, typeof(BepInPlugin), false);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>What the chainloader knows of one plugin.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; }
        public IEnumerable<BepInDependency> Dependencies { get; }
        public BaseUnityPlugin Instance { get; internal set; }

        internal PluginInfo(BepInPlugin metadata, Type type)
        {
            Metadata = metadata;
            Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency), false);
        }
    }

    /// <summary>Where BepInEx keeps its files: BepInEx/ under the game's root, which is the working directory
    /// unless the host sets <see cref="GameRootPath"/>.</summary>
    public static class Paths
    {
        private static string _gameRoot;

        public static string GameRootPath
        {
            get => _gameRoot ??= Directory.GetCurrentDirectory();
            set => _gameRoot = value;
        }

        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        internal static string LogOutputPath => Path.Combine(GameRootPath, "BepInEx", "LogOutput.log");
    }
}
