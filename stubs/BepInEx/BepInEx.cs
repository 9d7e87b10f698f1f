/*
 * Stand-in for the BepInEx loader: the plugin attributes, BaseUnityPlugin with its config file and
 * console logger, the Chainloader that loads plugin assemblies onto a manager object, and
 * Harmony's UnpatchSelf, which the Lib.Harmony package lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute {
        public BepInIncompatibility(string IncompatibilityGUID) { }
    }

    public sealed class PluginInfo {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths {
        /// <summary>Where each plugin's GUID.cfg is kept: a config folder beside the host.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "config");
    }

    public sealed class ManualLogSource {
        readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + source + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + source + "] " + data);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        protected BaseUnityPlugin() {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos[meta.GUID];
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        /// <summary>Registers each plugin of the assembly in PluginInfos, then adds it to the manager,
        /// which runs its Awake. Start is the engine's, before the first frame.</summary>
        public static List<BaseUnityPlugin> Load(string path, GameObject manager) {
            var plugins = new List<BaseUnityPlugin>();
            foreach (var t in Assembly.LoadFrom(path).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)))) {
                if (t.GetCustomAttribute<BepInPlugin>() is not { } meta) continue;
                var info = PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
                plugins.Add(info.Instance = (BaseUnityPlugin)manager.AddComponent(t));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Configuration {
    public sealed class ConfigEntry<T> {
        public T Value { get; set; }
    }

    /// <summary>Entries are kept as "key = value" lines under "[section]" headers, with the
    /// description as a "## " comment above, so that a person can edit them.</summary>
    public sealed class ConfigFile {
        readonly string path;
        public ConfigFile(string path) => this.path = path;
        /// <summary>Returns the saved value, or writes the default where there is none.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            string current = null;
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>()) {
                var t = line.Trim();
                if (t.StartsWith('[')) current = t.Trim('[', ']');
                else if (current == section && t.Split('=', 2) is [var k, var v] && k.Trim() == key)
                    return new() { Value = (T)(typeof(T) == typeof(KeyboardShortcut) ? (object)KeyboardShortcut.Deserialize(v) : Convert.ChangeType(v.Trim(), typeof(T))) };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllLines(path, new[] { "[" + section + "]", "## " + description, key + " = " + defaultValue, "" });
            return new() { Value = defaultValue };
        }
    }

    public readonly struct KeyboardShortcut {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;
        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
        public static KeyboardShortcut Deserialize(string text) => new(Enum.Parse<KeyCode>(text.Trim()));
    }
}

namespace HarmonyLib {
    public static class HarmonyUnpatchSelf {
        /// <summary>Unpatches everything patched under this instance's own Id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
