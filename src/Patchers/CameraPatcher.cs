using Evaisa.PeakThings.MonoBehaviours;
using HarmonyLib;

namespace PeakThingsCameraMaterialPatch.Patchers;

[HarmonyPatch(typeof(VideoCamera), "Start")]
internal static class CameraPatcher
{
    [HarmonyPostfix]
    private static void StartPostfix(VideoCamera __instance)
    {
        Plugin.SetupCamera(__instance);
    }
}
