/*
 * Detects an external archery plugin by its plugin ID and reaches its quiver support through
 * reflection, looking up its members once and caching them in static fields. Active combines the
 * plugin's quiver setting, a false inventory-expansion flag and a positive quiver row index. The
 * slot helpers then treat the first three columns of that row as arrow slots. QuiverKeys rebuilds
 * the plugin's slot hotkeys with its hold key as a modifier. A Harmony prefix swaps the plugin's
 * quiver-slot creation for its removal routine whenever ShownByIronbound returns true.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Ironbound.Features.Equipment
{
    internal static class BetterArcheryCompat
    {
        internal const string Guid = "ishid4.mods.betterarchery";
        internal const int ArrowSlots = 3;

        internal static bool Loaded => Chainloader.PluginInfos.ContainsKey(Guid);

        private static bool resolved;
        private static ConfigEntry<bool> quiverEnabled;
        private static PropertyInfo expansionPresent;
        private static FieldInfo quiverRow;
        private static MethodInfo baseRows;
        private static MethodInfo quiverEquipped;
        private static ConfigEntry<KeyboardShortcut> holdKey;
        private static ConfigEntry<KeyboardShortcut>[] slotKeys;

        private static void Resolve()
        {
            // The flag is set before any lookup, so a failed or partial lookup is not retried on
            // later calls.
            if (resolved) return;
            resolved = true;
            Type type = Loaded ? AccessTools.TypeByName("BetterArchery.BetterArchery") : null;
            if (type == null) return;
            quiverEnabled = AccessTools.Field(type, "ConfigQuiverEnabled")?.GetValue(null) as ConfigEntry<bool>;
            expansionPresent = AccessTools.Property(type, "isInventoryExpansionModPresent");
            quiverRow = AccessTools.Field(type, "QuiverRowIndex");
            baseRows = AccessTools.Method(type, "GetBaseInventoryRows");
            quiverEquipped = AccessTools.Method(type, "IsQuiverEquipped");
            holdKey = AccessTools.Field(type, "HoldingKeyCode")?.GetValue(null) as ConfigEntry<KeyboardShortcut>;
            slotKeys = AccessTools.Field(type, "KeyCodes")?.GetValue(null) as ConfigEntry<KeyboardShortcut>[];
            // Only these five members trigger the warning; a missing hold key or slot key array
            // just makes QuiverKeys yield nothing or skip the modifier.
            if (quiverEnabled == null || expansionPresent == null || quiverRow == null || baseRows == null || quiverEquipped == null)
                Debug.LogWarning("[Ironbound] Better Archery found but its quiver API changed; quiver support is off.");
        }

        internal static bool Active
        {
            get
            {
                Resolve();
                // Every cached member is null-checked before it is read, so Active is false when
                // the plugin is absent. A quiver row index of 0 or less also makes it false.
                return quiverEnabled != null && expansionPresent != null && quiverRow != null && baseRows != null
                    && quiverEnabled.Value && !(bool)expansionPresent.GetValue(null) && (int)quiverRow.GetValue(null) > 0;
            }
        }

        /// <summary>
        /// BaseRows, QuiverRow and QuiverEquipped do not call Resolve, so they depend on an earlier
        /// Active or QuiverKeys call having filled the cache.
        /// </summary>
        internal static int BaseRows => (int)baseRows.Invoke(null, null);
        internal static int QuiverRow => (int)quiverRow.GetValue(null);
        internal static Vector2i ArrowSlot(int index) => new Vector2i(index, QuiverRow);
        /// <summary>
        /// With QuiverRow 4, position (2,4) is an arrow slot but (3,4) and (2,3) are not.
        /// </summary>
        internal static bool IsArrowSlot(Vector2i pos) => Active && pos.y == QuiverRow && pos.x >= 0 && pos.x < ArrowSlots;
        internal static bool QuiverEquipped() => quiverEquipped != null && (bool)quiverEquipped.Invoke(null, null);

        internal static bool IsQuiver(ItemDrop.ItemData item)
        {
            // Items without a drop prefab are never quivers. The match needs a component named
            // CustomSlotItem whose m_slotName field equals "quiver", and the field is looked up
            // again on every call.
            if (!item.m_dropPrefab) return false;
            var component = item.m_dropPrefab.GetComponent("CustomSlotItem");
            return component && (AccessTools.Field(component.GetType(), "m_slotName")?.GetValue(component) as string) == "quiver";
        }

        internal static IEnumerable<KeyboardShortcut> QuiverKeys()
        {
            Resolve();
            if (slotKeys == null) yield break;
            foreach (var slot in slotKeys)
            {
                if (slot == null) continue;
                // If there is no hold key, the slot shortcut is returned unchanged. Otherwise only
                // the slot's main key is kept and the hold key becomes its single modifier, so any
                // modifiers on the slot itself are dropped.
                KeyCode hold = holdKey?.Value.MainKey ?? KeyCode.None;
                yield return hold == KeyCode.None ? slot.Value : new KeyboardShortcut(slot.Value.MainKey, hold);
            }
        }
    }

    [HarmonyPatch]
    internal static class BetterArcheryQuiverSlotsPatch
    {
        /// <summary>
        /// The default returns false, so the plugin's own slot creation runs until another caller
        /// replaces this delegate.
        /// </summary>
        internal static Func<bool> ShownByIronbound = () => false;
        private static readonly MethodInfo Remove = AccessTools.Method("BetterArchery.InventoryGrid_UpdateGui_Patch:RemoveQuiverSlots");

        private static MethodBase Target() => AccessTools.Method("BetterArchery.InventoryGrid_UpdateGui_Patch:CreateQuiverSlots");

        /// <summary>
        /// Harmony skips the whole patch when the plugin is not loaded or either method cannot be
        /// found.
        /// </summary>
        private static bool Prepare() => BetterArcheryCompat.Loaded && Target() != null && Remove != null;

        private static MethodBase TargetMethod() => Target();

        private static bool Prefix(object[] __args)
        {
            if (!ShownByIronbound()) return true;
            // The creation call's arguments are forwarded as they are, so the removal method must
            // accept the same parameter list. Returning false then skips the original creation.
            Remove.Invoke(null, __args);
            return false;
        }
    }
}
