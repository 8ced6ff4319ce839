/*
 * Runs Fight.CapSpeed on each Forest Keeper after every one of its Update calls.
 */
using HarmonyLib;

namespace RockyCompanion;

[HarmonyPatch(typeof(ForestGiantAI), "Update")]
internal static class GiantSlowPatch
{
    private static void Postfix(ForestGiantAI __instance) => Fight.CapSpeed(__instance);
}
