// Stand-in for BepInEx's plug-in model: BaseUnityPlugin, plug-in attributes, Paths and the Chainloader's plug-in table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;

        protected BaseUnityPlugin()
        {
            config = CreateConfig();
            logger = BepInEx.Logging.Logger.CreateLogSource(Metadata.Name);
        }

        // Filled lazily too, in case the engine made the component without running the constructor.
        public ConfigFile Config => config ??= CreateConfig();
        protected ManualLogSource Logger => logger ??= BepInEx.Logging.Logger.CreateLogSource(Metadata.Name);

        /// <summary>
        /// A plug-in class without [BepInPlugin] gets metadata built from its type names and
        /// version 0.0.0 in this stub, whereas BepInEx's BaseUnityPlugin constructor throws for
        /// such a class.
        /// </summary>
        private BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");

        private ConfigFile CreateConfig() => new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false, Metadata);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        // The host points this at its own folder before plug-ins load.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
        public override string ToString() => Metadata == null ? base.ToString() : Metadata.Name + " " + Metadata.Version;
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Filled by the host's loader, keyed by plug-in GUID.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
