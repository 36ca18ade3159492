// Stand-in for BepInEx 5, the mod loader: the plug-in base class, its attributes and log source, and HarmonyX's PatchAll(Type).
using System;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /* The host loads the dependencies first; nothing reads them here */
        public BepInDependency(string dependencyGUID, DependencyFlags flags)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInAutoPlugin : Attribute;

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new(GetType().GetField("Name")?.GetValue(null) as string ?? GetType().Name);

        protected Logging.ManualLogSource Logger { get; }
    }

    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
