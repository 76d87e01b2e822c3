/*
 * Replaces the crafting GUI's multi-craft amount and duration with the chosen Amount, and keeps
 * the GUI's own values so they can be put back. Harmony prefixes on UpdateRecipe and
 * OnCraftPressed both call Apply. Apply caches the original values the first time it sees a GUI
 * instance. It changes nothing while the craft timer is non-negative, which means a craft is
 * running. Reset and Unload set Amount back to 1 and restore the cached values.
 */
using HarmonyLib;

namespace Ironbound.Features.QualityOfLife;

internal static class CraftAmount
{
    internal const int Max = 99;

    private static readonly HarmonyLib.AccessTools.FieldRef<InventoryGui, bool> Touch = AccessTools.FieldRefAccess<InventoryGui, bool>("m_touchMultiCrafting");
    private static readonly HarmonyLib.AccessTools.FieldRef<InventoryGui, float> Timer = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");

    internal static int Amount = 1;

    private static InventoryGui stored;
    private static int vanillaAmount;
    private static float vanillaDuration;
    private static bool forced;

    // Leaves the multiplier alone while a craft is running.
    internal static void Apply(InventoryGui gui)
    {
        if (stored != gui)
        {
            stored = gui;
            vanillaAmount = gui.m_multiCraftAmount;
            vanillaDuration = gui.m_multiCraftDuration;
            forced = false;
        }

        if (Timer(gui) >= 0f)
        {
            return;
        }

        if (Amount > 1)
        {
            gui.m_multiCraftAmount = Amount;
            // Each extra item adds half the base craft time. With Amount 5 and m_craftDuration 2,
            // the duration is 2 * (1 + 0.5 * 4) = 6.
            gui.m_multiCraftDuration = gui.m_craftDuration * (1f + (0.5f * (Amount - 1)));
            Touch(gui) = true;
            forced = true;
        }
        else
        {
            gui.m_multiCraftAmount = vanillaAmount;
            gui.m_multiCraftDuration = vanillaDuration;
            // The touch flag is cleared only if Apply set it, so a value the GUI set itself is
            // left as it is.
            if (forced)
            {
                Touch(gui) = false;
            }
            forced = false;
        }
    }

    internal static void Reset()
    {
        Amount = 1;
        if (stored)
        {
            Apply(stored);
        }

        // If a craft is still running, Apply returned early without restoring anything. The GUI is
        // kept cached so a later Apply can still restore its original values.
        if (!stored || Timer(stored) < 0f)
        {
            stored = null;
        }
    }

    internal static void Unload()
    {
        if (stored && forced && Timer(stored) >= 0f)
        {
            Timer(stored) = -1f; // stop the running craft so nothing stays stuck
        }

        Reset();
        stored = null;
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    private static class UpdatePatch
    {
        private static void Prefix(InventoryGui __instance) => Apply(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    private static class PressPatch
    {
        private static void Prefix(InventoryGui __instance) => Apply(__instance);

        private static void Postfix(InventoryGui __instance)
        {
            if (Amount > 1)
            {
                Touch(__instance) = true;
            }
        }
    }
}
