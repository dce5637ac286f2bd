// Stand-in for the BepInEx mod loader: the plug-in base class and its attribute, the loader's
// plug-in registry (Chainloader.Load is stand-in only), config and log paths, and the log source
// that prints to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public static class Paths
    {
        /// <summary>Settable in the stand-in, so a host or test can point it at its own folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Stand-in only: registers the plug-in's info and adds it to a new GameObject, which
        /// runs its Awake.</summary>
        public static BaseUnityPlugin Load(Type type)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            return (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        void Log(string level, object data) => Console.WriteLine($"[{level}: {name}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony has UnpatchSelf; the packaged Harmony has UnpatchAll(id).</summary>
    public static class UnpatchSelfExtension
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
