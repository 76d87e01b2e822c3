/*
 * Tick recomputes the shared static Status at most every 0.1 seconds from the mount combat check
 * and clears it when there is no living local player outside the intro, so Status is valid
 * whatever the HUD style. The on-screen strip is created lazily under the HUD root and destroyed,
 * not hidden, whenever it should not show.
 */
using System.Collections.Generic;
using UnityEngine;
using Ironbound.Configuration;
using Ironbound.Features.Mounts;
using Ironbound.UI;

namespace Ironbound.HUD
{
    /// <summary>
    /// Publishes a static combat status while the local player is in combat and draws it as a
    /// one-entry status strip on the game HUD when the HUD style is Vanilla.
    /// </summary>
    internal sealed class CombatIndicator : System.IDisposable
    {
        readonly InterfaceSettings settings;
        readonly Theme theme;
        StatusStrip vanilla;
        Transform parent;
        Sprite icon;
        /// <summary>
        /// Tracks the player instance so a new local player gets an immediate refresh.
        /// </summary>
        Player observed;
        float nextRefresh;
        /// <summary>
        /// Static so other code can read the current combat status; the constructor and Dispose
        /// reset it.
        /// </summary>
        internal static HudStatus? Status { get; private set; }
        /// <summary>
        /// Reused one-element list passed to StatusStrip.Set.
        /// </summary>
        readonly List<HudStatus> single = new List<HudStatus>();

        internal CombatIndicator(InterfaceSettings settings, Theme theme)
        {
            this.settings = settings;
            this.theme = theme;
            Status = null;
        }

        internal void Tick()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.InIntro())
            {
                Status = null;
                observed = null;
                DestroyVanilla();
                return;
            }
            if (observed != player)
            {
                observed = player;
                nextRefresh = 0f;
            }
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.1f;
                // Quiet time comes from the mount settings, defaulting to 15 seconds when no
                // MountService exists.
                float quiet = MountService.Instance?.Settings.CombatQuiet.Value ?? 15f;
                if (MountSafety.InCombat(player, quiet, out float remaining, out bool combatNow))
                {
                    // The icon is taken once from the SwordBronze item prefab and retried on later
                    // refreshes while ObjectDB is missing.
                    if (icon == null && ObjectDB.instance != null)
                    {
                        var prefab = ObjectDB.instance.GetItemPrefab("SwordBronze");
                        if (prefab != null) icon = prefab.GetComponent<ItemDrop>().m_itemData.GetIcon();
                    }
                    // Value reads "Active" during combat, otherwise the remaining quiet time
                    // rounded up, so 3.2 seconds shows "4s".
                    Status = new HudStatus
                    {
                        Key = "ragnarok.combat.indicator".GetStableHashCode(),
                        Name = UiLocalization.Text("combat.name", "In combat"),
                        Icon = icon,
                        Value = combatNow
                            ? UiLocalization.Text("combat.active", "Active")
                            : Mathf.CeilToInt(remaining) + "s",
                        Description = UiLocalization.Text("combat.description",
                            "Attacks, damage or enemy attention block mount summoning. The countdown shows the remaining quiet time; your mount must also be out of combat."),
                        Category = StatusCategory.Ongoing
                    };
                }
                else Status = null;
            }
            var hud = Hud.instance;
            bool visible = settings.Hud.Value == HudStyle.Vanilla && Status != null &&
                hud != null && hud.m_rootObject.activeInHierarchy && !Hud.IsUserHidden() &&
                !InventoryGui.IsVisible() && !UiState.ModalOpen;
            if (!visible)
            {
                DestroyVanilla();
                return;
            }
            var root = hud.m_rootObject.transform;
            // The strip is rebuilt when the HUD root changed or its RectTransform was destroyed
            // along with an old HUD.
            if (vanilla == null || parent != root || vanilla.Rect == null)
            {
                DestroyVanilla();
                parent = root;
                vanilla = new StatusStrip(theme, root, true, false);
            }
            single.Clear();
            single.Add(Status.Value);
            vanilla.Set(single, 0);
            vanilla.SetScale(settings.HudScale.Value);
            vanilla.SetVisible(true);
            vanilla.BelowCompass(CompassStrip.Shown);
        }

        void DestroyVanilla()
        {
            vanilla?.Dispose();
            vanilla = null;
            parent = null;
            single.Clear();
        }

        public void Dispose()
        {
            DestroyVanilla();
            Status = null;
            observed = null;
            icon = null;
        }
    }
}
