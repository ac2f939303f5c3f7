// Stand-in for BepInEx: the plug-in base class, the plug-in attributes and metadata, and the paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = MetadataHelper.GetMetadata(this);
            if (metadata == null)
            {
                throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no BepInPlugin attribute.");
            }
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) || info.Type != GetType())
            {
                // This PluginInfo, built when the plug-in was not created by LoadPlugins, leaves
                // Instance null; in BepInEx, Instance is set to the new plug-in in this case.
                info = new PluginInfo
                {
                    Metadata = metadata,
                    Location = GetType().Assembly.Location,
                    Dependencies = MetadataHelper.GetDependencies(GetType()),
                    Type = GetType()
                };
            }
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var version) ? version : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        public string Location { get; internal set; }

        internal BepInDependency[] Dependencies { get; set; }

        internal Type Type { get; set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(object plugin) => plugin == null ? null : GetMetadata(plugin.GetType());

        internal static BepInPlugin GetMetadata(Type pluginType) => pluginType.GetCustomAttribute<BepInPlugin>(false);

        internal static BepInDependency[] GetDependencies(Type pluginType)
        {
            var found = pluginType.GetCustomAttributes<BepInDependency>(true);
            return new System.Collections.Generic.List<BepInDependency>(found).ToArray();
        }
    }

    public static class Paths
    {
        /// <summary>
        /// This path is settable and defaults to BepInEx/config under the working directory; in
        /// BepInEx, ConfigPath has a private setter and comes from the BepInEx root folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}
