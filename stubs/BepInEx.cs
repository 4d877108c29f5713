// Stand-in for the BepInEx loader (BepInEx, BepInEx.Configuration, BepInEx.Logging) and for HarmonyX's
// UnpatchSelf, which neither can be had here: only the members that the plug-in calls. The settings live
// in memory, and UnpatchSelf hands on to Lib.Harmony.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Discards its arguments in this stub, unlike BepInEx, whose attribute keeps the GUID,
        /// name and version for its chainloader to read.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), object> entries = new();
        /// <summary>One entry per section and key: a second Bind returns the first.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!entries.TryGetValue((section, key), out var entry)) entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue, configDescription);
            return (ConfigEntry<T>)entry;
        }
    }

    /// <summary>
    /// ConfigEntry in this stub raises no SettingChanged event when Value changes, unlike BepInEx.
    /// </summary>
    public sealed class ConfigEntry<T>
    {
        T value;
        public ConfigEntry(T defaultValue, ConfigDescription description) { Description = description; Value = defaultValue; }
        public ConfigDescription Description { get; }
        /// <summary>Kept within the acceptable values.</summary>
        public T Value { get => value; set => this.value = Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

namespace BepInEx.Logging
{
    public static class Logger { public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName); }
    public sealed class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) => this.sourceName = sourceName;
        public void LogWarning(object data) => Console.WriteLine($"Warning: [{sourceName}] {data}");
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
