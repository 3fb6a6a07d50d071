// Stand-in for the BepInEx 5 loader: the plug-in base class, its attributes, paths, settings
// file and log source. Written from the two plug-ins' calls and the host's; not BepInEx's code.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>The game process a plug-in is meant for.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    public sealed class PluginInfo
    {
        internal PluginInfo(string location) { Location = location; }
        /// <summary>The path of the plug-in's DLL.</summary>
        public string Location { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        /// <summary>Set by the host: BepInEx lives in &lt;game&gt;/BepInEx, settings in its config folder.</summary>
        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = gameRoot;
            BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }

    /// <summary>Info, Config and Logger come from the class's [BepInPlugin].</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("A plug-in needs [BepInPlugin].");
            Info = new PluginInfo(GetType().Assembly.Location);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }

        void Log(string level, object data) { Console.WriteLine("[" + level + ":" + source + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}
