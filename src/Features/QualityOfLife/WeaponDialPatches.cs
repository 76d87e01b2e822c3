/*
 * While the weapon dial is open, reports the HUD as being in a radial menu and zeroes mouse look.
 * While a dial equip is pending, blocks running for the local player until the equip leaves the
 * queue or EquippingUntil passes, then clears the pending item.
 */
using HarmonyLib;
using UnityEngine;

namespace Ironbound.Features.QualityOfLife;

[HarmonyPatch(typeof(Hud), nameof(Hud.InRadial))]
internal static class WeaponDialRadialPatch
{
    private static void Postfix(ref bool __result)
    {
        if (WeaponDial.Open && Hud.instance && Hud.instance.m_radialMenu)
            __result = true;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
internal static class WeaponDialLookPatch
{
    private static void Prefix(ref Vector2 __0)
    {
        if (WeaponDial.Open)
            __0 = Vector2.zero;
    }
}

[HarmonyPatch(typeof(Player), "CheckRun")]
internal static class WeaponDialRunPatch
{
    private static bool Prefix(Player __instance, ref bool __result)
    {
        var item = WeaponDial.Equipping;
        if (item == null || __instance != Player.m_localPlayer)
            return true;

        if (Time.time > WeaponDial.EquippingUntil
            || !__instance.IsEquipActionQueued(item))
        {
            WeaponDial.Equipping = null;
            return true;
        }

        // Returning false with a false result skips the original, so the player cannot run.
        __result = false;
        return false;
    }
}
