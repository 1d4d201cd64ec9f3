// Stand-in for the BepInEx mod loader: plug-in metadata, the base plug-in class with its logger and
// config file, the game's paths, and the chainloader that loads every plug-in DLL of the game folder.
using System;
using System.Collections.Generic;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Without a [BepInPlugin] attribute, metadata is null and the next line throws a
            // NullReferenceException here, whereas BepInEx throws an InvalidOperationException
            // naming the type.
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // The host names the game folder before the chainloader starts.
        public static void SetGameRootPath(string gameRootPath)
        {
            GameRootPath = Path.GetFullPath(gameRootPath);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads every DLL under the plug-ins folder, sub-folders too, and adds each [BepInPlugin] type
        // in them to one game object that lives across scenes.
        public static void Start()
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            if (!Directory.Exists(Paths.PluginPath))
            {
                return;
            }

            string[] files = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories);
            // Plug-ins start in ordinal order of file path and then in type order; BepInEx instead
            // sorts them by their declared dependencies.
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                try
                {
                    foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                    {
                        var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                        if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                        {
                            continue;
                        }
                        Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                        var info = new PluginInfo { Metadata = metadata };
                        // A second plug-in with the same GUID replaces the first in PluginInfos
                        // but is still added as a component; BepInEx skips such duplicates.
                        PluginInfos[metadata.GUID] = info;
                        info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError($"Could not load {file}: {ex.Message}");
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        // One console line a message, with its level and source, as the loader's console shows them.
        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
    }
}
