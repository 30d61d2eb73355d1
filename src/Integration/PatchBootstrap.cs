/*
 * Adds a Nest to each supported ship after its Start runs and initializes it, skipping ships that
 * already have one; if setup throws, logs it and removes the component.
 */
using System;
using HarmonyLib;

namespace CrowsNest;

[HarmonyPatch(typeof(Ship), "Start")]
internal static class ShipStartPatch
{
    private static void Postfix(Ship __instance)
    {
        if (!Nest.Supported(__instance) || __instance.GetComponent<Nest>()) return;
        try { __instance.gameObject.AddComponent<Nest>().Initialize(__instance); }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not add crow's nest to {__instance.name}: {e}");
            // AddComponent may have succeeded before Initialize threw.
            var partial = __instance.GetComponent<Nest>();
            if (partial) UnityEngine.Object.Destroy(partial);
        }
    }
}
