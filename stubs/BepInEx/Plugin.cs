// Stand-in for BepInEx 5's plug-in surface (BaseUnityPlugin, BepInPlugin, BepInProcess, PluginInfo, Chainloader, Paths).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Imitates BepInEx 5's plug-in attribute, base class, paths and plug-in registry. A plug-in's
    /// constructor reads its BepInPlugin metadata and builds its logger and its config file under
    /// Paths.ConfigPath, so Paths.SetRoot must run before any plug-in is created.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            try
            {
                this.Version = new Version(Version);
            }
            catch
            {
                this.Version = null;
            }
        }

        public string GUID { get; protected set; }

        public string Name { get; protected set; }

        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// BepInEx keeps this process name as ProcessName, and the chainloader uses it to skip the
        /// plug-in in other processes; this stub drops the argument.
        /// </summary>
        public BepInProcess(string ProcessName)
        {
        }
    }

    /// <summary>What the chainloader knows of a loaded plug-in; the host fills it.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        public BaseUnityPlugin Instance { get; set; }

        public string Location { get; set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>As BepInEx: metadata from [BepInPlugin], a log source named after the plug-in, config at ConfigPath/GUID.cfg.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName
                    + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }

        public static string BepInExRootPath { get; private set; }

        public static string ConfigPath { get; private set; }

        /// <summary>Host call: lays out an install under gameRoot (BepInEx/, BepInEx/config) and starts BepInEx/LogOutput.log afresh.</summary>
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            Directory.CreateDirectory(ConfigPath);
            ManualLogSource.OpenDiskLog(Path.Combine(BepInExRootPath, "LogOutput.log"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
