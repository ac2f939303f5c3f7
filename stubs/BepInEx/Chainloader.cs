// Stand-in for the BepInEx chainloader: loads plug-in assemblies from a folder, checks dependencies and creates the plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static GameObject _manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Host's part: loads every plug-in found in the assemblies of the folder.
        public static void LoadPlugins(string folder)
        {
            var candidates = new List<PluginInfo>();
            foreach (string path in Directory.GetFiles(folder, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                var assembly = LoadAssembly(path);
                if (assembly == null)
                {
                    continue;
                }
                foreach (var type in GetTypes(assembly))
                {
                    if (type == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    var metadata = MetadataHelper.GetMetadata(type);
                    if (metadata == null)
                    {
                        continue;
                    }
                    // A later type with a GUID already seen is skipped, so the first one in
                    // ordinal file-name order wins; BepInEx instead keeps the plug-in with the
                    // highest version.
                    if (PluginInfos.ContainsKey(metadata.GUID) || candidates.Any(c => c.Metadata.GUID == metadata.GUID))
                    {
                        Log.LogWarning("Skipping [" + metadata.Name + "] because a plug-in with GUID " + metadata.GUID + " is already loaded.");
                        continue;
                    }
                    candidates.Add(new PluginInfo
                    {
                        Metadata = metadata,
                        Location = path,
                        Dependencies = MetadataHelper.GetDependencies(type),
                        Type = type
                    });
                }
            }
            Log.LogInfo(candidates.Count + " plug-ins to load");

            bool refused = true;
            while (refused)
            {
                refused = false;
                foreach (var info in candidates.ToList())
                {
                    // Dependencies are matched by GUID alone: this stub has no minimum-version,
                    // incompatibility or process checks, which BepInEx applies before loading a
                    // plug-in.
                    var missing = MissingHardDependencies(info, guid => PluginInfos.ContainsKey(guid) || candidates.Any(c => c.Metadata.GUID == guid));
                    if (missing.Count > 0)
                    {
                        Log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                        candidates.Remove(info);
                        refused = true;
                    }
                }
            }

            foreach (var info in Order(candidates))
            {
                var failed = MissingHardDependencies(info, guid => PluginInfos.TryGetValue(guid, out var loaded) && loaded.Instance != null);
                if (failed.Count > 0)
                {
                    Log.LogError("Skipping [" + info + "] because its dependencies failed to load: " + string.Join(", ", failed));
                    continue;
                }
                Log.LogInfo("Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)Manager().AddComponent(info.Type);
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError("Error loading [" + info + "]: " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex));
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static List<string> MissingHardDependencies(PluginInfo info, Func<string, bool> available) =>
            info.Dependencies
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !available(d.DependencyGUID))
                .Select(d => d.DependencyGUID)
                .ToList();

        // Dependencies first; plug-ins caught in a dependency cycle are refused.
        private static List<PluginInfo> Order(List<PluginInfo> candidates)
        {
            var ordered = new List<PluginInfo>();
            var pending = candidates.OrderBy(c => c.Metadata.GUID, StringComparer.Ordinal).ToList();
            while (pending.Count > 0)
            {
                var ready = pending.FirstOrDefault(info => info.Dependencies.All(d => !pending.Any(p => p != info && p.Metadata.GUID == d.DependencyGUID)));
                if (ready == null)
                {
                    foreach (var info in pending)
                    {
                        Log.LogError("Could not load [" + info + "] because of a dependency cycle.");
                    }
                    break;
                }
                ordered.Add(ready);
                pending.Remove(ready);
            }
            return ordered;
        }

        private static GameObject Manager()
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            return _manager;
        }

        private static Assembly LoadAssembly(string path)
        {
            try
            {
                string name = AssemblyName.GetAssemblyName(path).Name;
                return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
            }
            catch (BadImageFormatException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not load assembly " + Path.GetFileName(path) + ": " + ex.Message);
                return null;
            }
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types;
            }
        }
    }
}
