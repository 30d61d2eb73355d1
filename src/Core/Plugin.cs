/*
 * Entry point that runs Native.Validate and Artwork.Load, then applies every Harmony patch in the
 * assembly; any exception rolls patches back and disables the plugin. OnDestroy leaves the local
 * nest and releases the climb clip before unpatching.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace CrowsNest;

[BepInPlugin(Id, "Crow's Nest", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "tordeno.CrowsNest";
    public const string Version = "0.1.6";
    internal static ManualLogSource Log;
    private Harmony harmony;

    private void Awake()
    {
        Log = Logger;
        try
        {
            Native.Validate();
            Artwork.Load();
            harmony = new Harmony(Id);
            harmony.PatchAll();
            Logger.LogInfo($"Crow's Nest {Version} ready: patched barrel / Longship + Drakkar.");
        }
        catch (Exception e)
        {
            // Null when Validate or Load threw before patching began.
            harmony?.UnpatchSelf();
            Logger.LogError($"Crow's Nest disabled during initialization: {e}");
            enabled = false;
        }
    }

    private void OnDestroy()
    {
        Nest.LeaveLocal();
        ClimbAnimation.ReleaseClip();
        harmony?.UnpatchSelf();
    }
}
