// Stand-in for the mod loader (BepInEx, BepInEx.Bootstrap, BepInEx.Logging): plug-in attributes, loading and logging.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; }
    }

    public static class UnityInput
    {
        public static InputSystem Current { get; } = new InputSystem();
    }

    /// <summary>The keyboard: the host sets keys, a key counts as pressed on the frame after it goes down.</summary>
    public class InputSystem
    {
        private readonly Dictionary<KeyCode, int> downAt = new Dictionary<KeyCode, int>();

        public bool GetKey(KeyCode key) => downAt.ContainsKey(key);
        public bool GetKeyDown(KeyCode key) => downAt.TryGetValue(key, out int frame) && frame == Time.frameCount;

        /// <summary>
        /// In BepInEx, UnityInput.Current reads the engine's real input; here keys change only
        /// through this host-side call, which the library does not have.
        /// </summary>
        public void SetKey(KeyCode key, bool down)
        {
            if (!down) downAt.Remove(key);
            else if (!downAt.ContainsKey(key)) downAt[key] = Time.frameCount + 1;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Loads every plug-in found in the plugins folder, each after the plug-ins it depends on;
        /// one whose hard dependency is missing is skipped. Config files go into the config folder.
        /// </summary>
        public static void Start(string pluginPath, string configPath)
        {
            Paths.ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            var found = new Dictionary<string, (Type type, BepInPlugin meta)>();
            foreach (string dll in Directory.GetFiles(pluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(dll).GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                foreach (Type t in types)
                {
                    BepInPlugin meta = t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract ? t.GetCustomAttribute<BepInPlugin>() : null;
                    if (meta != null) found[meta.GUID] = (t, meta);
                }
            }
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var visiting = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid, found, visiting, manager);
        }

        private static bool Load(string guid, Dictionary<string, (Type type, BepInPlugin meta)> found, HashSet<string> visiting, GameObject manager)
        {
            if (PluginInfos.ContainsKey(guid)) return true;
            if (!found.TryGetValue(guid, out var p) || !visiting.Add(guid)) return false;
            foreach (BepInDependency dep in p.type.GetCustomAttributes<BepInDependency>())
            {
                if (!Load(dep.DependencyGUID, found, visiting, manager) && dep.Flags == BepInDependency.DependencyFlags.HardDependency)
                {
                    log.LogError("Could not load [" + p.meta.Name + " " + p.meta.Version + "] because it needs " + dep.DependencyGUID);
                    return false;
                }
            }
            log.LogInfo("Loading [" + p.meta.Name + " " + p.meta.Version + "]");
            var info = new PluginInfo { Metadata = p.meta };
            PluginInfos[guid] = info;
            try
            {
                info.Instance = (BaseUnityPlugin)manager.AddComponent(p.type);
            }
            catch (Exception e)
            {
                log.LogError(e.InnerException ?? e);
            }
            return true;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Unlike BepInEx, whose LogLevel is a flags enum with None and All and power-of-two values,
    /// these levels run from 0 to 5 and cannot be combined.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    /// <summary>Writes each line to the console with its level and source.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Unlike BepInEx, where a log source raises LogEvent for registered listeners such as the
        /// console and disk log, this writes straight to the console; LogFatal, LogMessage and
        /// LogDebug do not exist on this class.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
