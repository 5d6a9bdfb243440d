// Stand-in for BepInEx: the plug-in attribute, base class, logger and paths, and the one HarmonyX
// member (UnpatchSelf) that BepInEx's Harmony has and Lib.Harmony lacks.
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin plugin = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(plugin?.Name ?? GetType().Name);
        }

        public ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        // The BepInEx folder beside the game's executable.
        public static string BepInExRootPath =>
            Path.Combine(Path.GetDirectoryName(typeof(Paths).Assembly.Location), "BepInEx");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) => _source = sourceName;
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _source + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _source + "] " + data);
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
