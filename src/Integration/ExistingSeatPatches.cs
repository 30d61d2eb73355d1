/*
 * Harmony patches that hand vanilla Chair and Player behaviour to a Nest when the chair is its
 * mast or the local player rides one. Rider input, root motion and ground contact are neutralized,
 * detaching runs descent hooks around AttachStop, and fall damage is dropped while
 * Native.ProtectFall holds.
 */
using HarmonyLib;
using UnityEngine;

namespace CrowsNest;

[HarmonyPatch(typeof(Chair), nameof(Chair.GetHoverText))]
internal static class MastHoverPatch
{
    private static bool Prefix(Chair __instance, ref string __result)
    {
        var nest = Nest.ForMast(__instance);
        // Chairs with no Nest fall through to the vanilla hover text.
        if (!nest) return true;
        __result = nest.Hover(false);
        return false;
    }
}

[HarmonyPatch(typeof(Chair), nameof(Chair.Interact))]
internal static class MastInteractPatch
{
    private static bool Prefix(Chair __instance, Humanoid __0, bool __1, ref bool __result)
    {
        var nest = Nest.ForMast(__instance);
        if (!nest) return true;
        // Only a press, not a held interact, enters; vanilla Chair.Interact is skipped either way.
        if (!__1) nest.Enter(__0 as Player);
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
internal static class DetachPatch
{
    /// <summary>
    /// The Nest found here is passed through __state, so Postfix acts on it even if LocalRider
    /// changes during AttachStop.
    /// </summary>
    private static void Prefix(Player __instance, out Nest __state)
    {
        __state = Nest.LocalRider(__instance);
        if (__state) __state.PrepareDescent(__instance);
    }
    private static void Postfix(Player __instance, Nest __state)
    { if (__state) __state.FinishDescent(__instance); }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class LookoutControlsPatch
{
    private static void Prefix(Player __instance, ref bool ___m_autoRun,
        ref Vector3 __0, ref bool __1, ref bool __2, ref bool __3, ref bool __4,
        ref bool __5, ref bool __6, ref bool __7, ref bool __8,
        ref bool __9, ref bool __10, ref bool __11)
    {
        if (!Nest.LocalRider(__instance)) return;
        // Clearing auto-run and zeroing the move vector and all eleven flags freezes the rider's
        // movement and actions.
        ___m_autoRun = false;
        __0 = Vector3.zero;
        __1 = __2 = __3 = __4 = __5 = __6 = __7 = __8 = __9 = __10 = __11 = false;
    }
}

[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class DeathPatch
{
    private static void Prefix(Player __instance)
    {
        if (Nest.LocalRider(__instance))
        {
            Plugin.Log.LogError("Unexpected death while attached to crow's nest. Inspect preceding damage diagnostics.");
            // Detaching first lets DetachPatch's descent hooks run before death handling
            // continues.
            __instance.AttachStop();
        }
    }
}

[HarmonyPatch(typeof(Player), "UpdateAttach")]
internal static class AttachmentPhysicsPatch
{
    private static void Prefix(Player __instance)
    {
        // Advance runs before the vanilla attach update, and Native.SyncAttached after it.
        var nest = Nest.LocalRider(__instance);
        if (nest) nest.Advance(__instance);
    }
    private static void Postfix(Player __instance)
    {
        if (Nest.LocalRider(__instance)) Native.SyncAttached(__instance);
    }
}

[HarmonyPatch(typeof(Character), "AddRootMotion")]
internal static class ClimbRootMotionPatch
{
    private static bool Prefix(Character __instance) =>
        !Nest.LocalRider(__instance as Player);
}

[HarmonyPatch(typeof(Character), "UpdateGroundContact")]
internal static class AttachedGroundPatch
{
    private static void Prefix(Character __instance)
    {
        var player = __instance as Player;
        if (Nest.LocalRider(player)) Native.ClearGround(player);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class TransferDamagePatch
{
    private static bool Prefix(Character __instance, HitData __0)
    {
        var player = __instance as Player;
        // Non-player targets, null hits or players outside ProtectFall take vanilla damage.
        if (!player || __0 == null || !Native.ProtectFall(player)) return true;
        if (__0.m_hitType == HitData.HitType.Fall)
        {
            Plugin.Log.LogWarning($"Suppressed artificial fall damage during crow's nest attachment/transfer: {__0.GetTotalDamage()}");
            // Only fall hits are dropped; other types are logged and still applied.
            return false;
        }
        Plugin.Log.LogWarning($"Damage during crow's nest attachment/transfer (not suppressed): {__0.m_hitType} amount={__0.GetTotalDamage()}");
        return true;
    }
}

[HarmonyPatch(typeof(Game), nameof(Game.Logout))]
internal static class LogoutPatch { private static void Prefix() => Nest.LeaveLocal(); }

[HarmonyPatch(typeof(Game), "OnApplicationQuit")]
internal static class QuitPatch { private static void Prefix() => Nest.LeaveLocal(); }
