/*
 * Freezes the craft timer while nearby chests needed for the recipe are being handed over.
 * Requirements are checked first without sending chest requests, then with requests enabled. If
 * they are still unmet and requests are pending, dt and the timer are zeroed each frame. After 8
 * seconds the craft is cancelled with a message. The wait state is tied to one InventoryGui
 * instance.
 */
using HarmonyLib;
using UnityEngine;

namespace Ironbound.Features.NearbyStorage;

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
internal static class CraftingChestGate
{
    private static readonly AccessTools.FieldRef<InventoryGui, float> Timer = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
    private static readonly AccessTools.FieldRef<InventoryGui, Recipe> Recipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Upgrade = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
    private static readonly AccessTools.FieldRef<InventoryGui, bool> Multi = AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");
    private static InventoryGui waitingGui;
    private static float? waitStarted;

    internal static void Reset()
    {
        waitingGui = null;
        waitStarted = null;
    }

    [HarmonyPriority(Priority.Last)]
    private static void Prefix(InventoryGui __instance, Player player, ref float dt)
    {
        // Any of these exit conditions also clears the wait state.
        if (!StorageRuntime.Settings.Enabled.Value || !player || player != Player.m_localPlayer ||
            Timer(__instance) < 0f || !Recipe(__instance) || player.NoCostCheat() ||
            ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
        { Reset(); return; }

        if (waitingGui != __instance) { Reset(); waitingGui = __instance; }
        var recipe = Recipe(__instance);
        var upgrade = Upgrade(__instance);
        // An upgrade crafts the next quality level, while a new item is quality 1.
        var quality = upgrade == null ? 1 : upgrade.m_quality + 1;
        var amount = Multi(__instance) ? __instance.m_multiCraftAmount : 1;
        using var scope = new ResourceScope(player, StorageRuntime.Registry, true, true);
        scope.RequestRemote = false;
        if (player.HaveRequirements(recipe, false, quality, amount))
        { waitStarted = null; return; }

        scope.RequestRemote = true;
        if (player.HaveRequirements(recipe, false, quality, amount))
        { waitStarted = null; return; }
        if (!scope.Pending) { waitStarted = null; return; }

        // Zeroing dt and the timer keeps this frame from advancing the craft.
        dt = 0f;
        Timer(__instance) = 0f;
        waitStarted ??= Time.unscaledTime;
        // Example: if waiting started at 10.0 s, the gate still waits at 17.9 s and times out at
        // 18.0 s.
        if (Time.unscaledTime - waitStarted.Value < 8f) return;
        // Stops the scope's disposal from also showing the pending message.
        scope.NotifyPending = false;
        Timer(__instance) = -1f;
        player.Message(MessageHud.MessageType.Center,
            "Ironbound: chest access timed out. Check that every player and the server use the same mod build, then retry.");
        Reset();
    }
}
