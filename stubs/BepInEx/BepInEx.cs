// Stand-in for the BepInEx loader: the plug-in base class and its attributes, the loaded plug-in
// table, configuration entries and log sources printing to the console, and HarmonyX's
// Harmony.UnpatchSelf, which Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { MinimumVersion = new Version(MinimumDependencyVersion); }
    }

    public sealed partial class PluginInfo
    {
        public BepInPlugin Metadata { get; }
        public PluginInfo(BepInPlugin metadata) { Metadata = metadata; }
    }

    /// <summary>A plug-in: a behaviour whose log source is named after its BepInPlugin name.</summary>
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        ManualLogSource logger;
        /// <summary>
        /// This stub names the log source after the class when the BepInPlugin attribute is
        /// missing. BepInEx's BaseUnityPlugin constructor throws in that case instead.
        /// </summary>
        protected ManualLogSource Logger => logger ??= new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public sealed partial class ConfigEntry<T>
    {
        public T DefaultValue { get; }
        /// <summary>
        /// In this stub the value lives only in memory. A real ConfigEntry is bound to a config
        /// file and raises SettingChanged when its value is set.
        /// </summary>
        public T Value { get; set; }
        public ConfigEntry(T defaultValue) { DefaultValue = defaultValue; Value = defaultValue; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub omits the library's None, Fatal, Message, Debug and All levels.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public sealed partial class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// This stub writes straight to standard output. BepInEx instead sends log events to its
        /// registered listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level + " : " + SourceName + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace HarmonyLib
{
    public static partial class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
