using System;
using System.Globalization;
using Ironbound.UI;
using TMPro;
using UnityEngine;

namespace Ironbound.HUD;

/// <summary>
/// Health and stamina regained per second, beside the outer ends of their bars on the vitals
/// panel. Health comes from what the eaten foods restore on the game's ten-second tick, stamina
/// from its measured rise; a readout is blank while nothing is being regained.
/// </summary>
internal sealed class VitalsRecoveryHud : IDisposable
{
    private const float LabelWidth = 70f, Gap = 8f, BarMiddle = 52.5f;
    private readonly RectTransform root;
    private readonly TextMeshProUGUI health, stamina;
    private readonly TextOutline healthOutline, staminaOutline;
    private StaminaRecoveryMeter meter = new();
    private Player observed;
    private float lastStamina;
    private string shownHealth = "", shownStamina = "";

    internal VitalsRecoveryHud(Theme theme, RectTransform parent, float width)
    {
        // The labels hang from their own node so their outline copies go with it on Dispose.
        root = Ugui.Stretch(Ugui.Node(parent, "Vitals recovery"));
        // Health reads left of the health bar, which starts at the panel's left edge, and stamina
        // right of the stamina bar, which ends at the panel width; both level with the bars.
        health = Ugui.At(Ugui.Text(root, "Health per second", "", theme.Numbers, 13f, Palette.Health,
            TextAlignmentOptions.MidlineRight), -Gap - LabelWidth, BarMiddle - 10f, LabelWidth, 20f);
        stamina = Ugui.At(Ugui.Text(root, "Stamina per second", "", theme.Numbers, 13f, Palette.Stamina,
            TextAlignmentOptions.MidlineLeft), width + Gap, BarMiddle - 10f, LabelWidth, 20f);
        health.overflowMode = stamina.overflowMode = TextOverflowModes.Overflow;
        healthOutline = new TextOutline(health);
        staminaOutline = new TextOutline(stamina);
    }

    internal void Tick(bool preview)
    {
        if (!root) return;
        float healthRate = 0f, staminaRate = 0f;
        Player player = Player.m_localPlayer;
        if (preview)
        {
            healthRate = 2.4f;
            staminaRate = 18f;
        }
        else if (player)
        {
            // A new player object starts a fresh meter, so the old one's stamina is no baseline.
            if (player != observed)
            {
                observed = player;
                meter = new StaminaRecoveryMeter();
                lastStamina = player.GetStamina();
            }
            float current = player.GetStamina();
            meter.Observe(lastStamina, current, Time.unscaledDeltaTime);
            lastStamina = current;
            staminaRate = meter.Rate;
            float foodRegen = 0f;
            foreach (Player.Food food in player.GetFoods())
                foodRegen += food.m_item.m_shared.m_foodRegen;
            // Status effects such as resting scale the food regen the way the game applies it.
            float modifier = 1f;
            player.GetSEMan().ModifyHealthRegen(ref modifier);
            healthRate = HealthRecoveryRate.PerSecond(foodRegen, modifier,
                player.GetHealth() < player.GetMaxHealth());
        }
        Show(health, ref shownHealth, healthRate);
        Show(stamina, ref shownStamina, staminaRate);
        healthOutline.Sync();
        staminaOutline.Sync();
    }

    public void Dispose()
    {
        if (root) UnityEngine.Object.Destroy(root.gameObject);
        observed = null;
    }

    /// <summary>
    /// Under ten a tenth is shown ("+2.4/s"), above it whole numbers ("+18/s"); text is written only
    /// when it changes.
    /// </summary>
    private static void Show(TextMeshProUGUI label, ref string shown, float rate)
    {
        string text = rate < 0.05f ? ""
            : UiLocalization.Format("vitals.recovery", "+{0}/s",
                rate.ToString(rate < 10f ? "0.0" : "0", CultureInfo.InvariantCulture));
        if (text == shown) return;
        shown = text;
        label.text = text;
    }
}
