// Stand-in for BepInEx 5's chainloader (BepInEx.Bootstrap): finds plugin classes, checks dependencies, creates them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plugins by GUID.</summary>
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>The one object every plugin is a component of.</summary>
        private static GameObject _manager;

        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
        private static readonly ManualLogSource UnityLog = Logger.CreateLogSource("Unity Log");

        /// <summary>As in BepInEx, Unity's own log (Debug.Log, exceptions in Update ...) goes to this log too.</summary>
        static Chainloader()
        {
            Application.logMessageReceived += (condition, stackTrace, type) =>
            {
                switch (type)
                {
                    case LogType.Log: UnityLog.LogInfo(condition); break;
                    case LogType.Warning: UnityLog.LogWarning(condition); break;
                    case LogType.Exception: UnityLog.LogError(condition + Environment.NewLine + stackTrace); break;
                    default: UnityLog.LogError(condition); break;
                }
            };
        }

        /// <summary>
        /// The host's call: loads the plugin classes of the given assemblies as BepInEx does. Each class with
        /// [BepInPlugin] is taken in dependency order (then by GUID); one whose GUID is already loaded, or whose
        /// hard dependency isn't loaded, is refused with a line in the log; the others are added as components
        /// of the manager object (so their Awake runs now). Returns the plugins loaded by this call.
        /// </summary>
        public static List<PluginInfo> LoadPlugins(params Assembly[] assemblies)
        {
            var candidates = new Dictionary<string, (PluginInfo info, Type type)>();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes())
                         .Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                BepInPlugin metadata = BepInPlugin.From(type);
                if (metadata == null)
                {
                    Log.LogWarning($"Skipping type [{type.FullName}] because it has no [BepInPlugin] attribute");
                    continue;
                }

                if (!candidates.TryAdd(metadata.GUID, (new PluginInfo(metadata, type), type)))
                    Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}] because another plugin in this load has the GUID {metadata.GUID}");
            }

            Log.LogInfo($"{candidates.Count} plugin{(candidates.Count == 1 ? "" : "s")} to load");

            // Dependencies in the same load come first.
            var order = new List<string>();
            var visited = new HashSet<string>();
            void Visit(string guid)
            {
                if (!candidates.ContainsKey(guid) || !visited.Add(guid)) return;
                foreach (BepInDependency dependency in candidates[guid].info.Dependencies) Visit(dependency.DependencyGUID);
                order.Add(guid);
            }
            foreach (string guid in candidates.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            var loaded = new List<PluginInfo>();
            foreach (string guid in order)
            {
                (PluginInfo info, Type type) = candidates[guid];
                string name = $"[{info.Metadata.Name} {info.Metadata.Version}]";
                if (PluginInfos.ContainsKey(guid))
                {
                    Log.LogWarning($"Skipping {name} because a plugin with the GUID {guid} is already loaded");
                    continue;
                }

                string[] missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load {name} because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }

                Log.LogInfo($"Loading {name}");
                if (_manager == null)
                {
                    _manager = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(_manager);
                }

                PluginInfos[guid] = info;
                try
                {
                    _manager.AddComponent(type);
                    if (info.Instance == null) throw new InvalidOperationException("the plugin component was not created");
                    loaded.Add(info);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading {name}: {(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)}");
                }
            }

            Log.LogMessage("Chainloader startup complete");
            return loaded;
        }
    }
}
