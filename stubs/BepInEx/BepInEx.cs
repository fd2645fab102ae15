// Stand-in for BepInEx 5 (the mod loader that hosts the plug-in): plug-in attributes, the base
// plug-in class with its Logger and Config, and the folders it uses. Not BepInEx's code.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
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
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }

    /// <summary>The loader's folders; the host's part chooses the root with SetRootPath.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Path.GetTempPath(), "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static void SetRootPath(string root)
        {
            BepInExRootPath = Path.GetFullPath(root);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Message,
        Info,
        Debug
    }

    /// <summary>Writes "[Level : Source] text" lines to the console, as the loader's console shows them.</summary>
    public class ManualLogSource
    {
        private static readonly object WriteLock = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            // The solver logs from a background thread, so lines are written one at a time.
            lock (WriteLock)
            {
                Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
