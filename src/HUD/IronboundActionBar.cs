using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ironbound.Configuration; using Ironbound.UI;
namespace Ironbound.HUD;

// Replaces Valheim's hotbar with a themed bar. The native bar keeps running but is
// hidden through a CanvasGroup with raycasts and interaction turned off; clicks on
// the themed slots are forwarded to it.

internal sealed class IronboundActionBar : IDisposable
{
	private const float Slot = 58f, Pad = 96f, ContentInset = 10f;
	private const float HeaderBaseline = 14f;
	private float Top => 30f + PaddingY;
	private float Gap => settings.ActionBarSpacing.Value;
	private float PaddingX => settings.ActionBarPaddingX.Value;
	private float PaddingY => settings.ActionBarPaddingY.Value;
	private float Start => Pad + PaddingX;
	private float Width => Pad * 2f + PaddingX * 2f + 8f * Slot + 7f * Gap;
	private float Height => Top + Slot + PaddingY;
	// Tracks layout margins so a settings tweak rebuilds rather than goes stale.
	private Vector3 Margins => new Vector3(Gap, PaddingX, PaddingY);
	private Vector3 builtMargins;
	private readonly InterfaceSettings settings;
	private readonly Theme theme;
	private HotkeyBar original;
	private CanvasGroup mask;
	private bool ownsMask, oldBlocks, oldInteractable;
	private float oldAlpha;
	private RectTransform root;
	private static readonly AccessTools.FieldRef<HotkeyBar, int> Selected = AccessTools.FieldRefAccess<HotkeyBar, int>("m_selected");
	private static readonly MethodInfo Click = AccessTools.Method(typeof(HotkeyBar), "ElementClicked");
	private static float requestedGuideSpace;
	private float guideLift, guideVelocity;

	internal static RectTransform EquippedCard { get; private set; }
	internal static RectTransform Shown { get; private set; }
	// Bottom padding of the visible bar, zero while it is hidden.
	internal static float KeyDockInset { get; private set; }

	// One tile per action. Cells hold stable references only.
	private sealed class Cell
	{
		internal RectTransform Rect;
		internal Image Background, LevelStar, Edge, Cooldown;
		internal Image Icon, Ring, Equipped, DurabilityTrack, Durability;
		internal TMP_Text Timer, Key, Count, Quality, Queued;
	}
	private readonly List<Cell> cells = new List<Cell>();
	private readonly List<TextOutline> textOutlines = new List<TextOutline>();
	private TMP_Text inventoryKey;
	private float nextKeyRefresh;
	internal IronboundActionBar(InterfaceSettings settings, Theme theme) { this.settings = settings; this.theme = theme; }
	internal void Tick()
	{
		// The request is consumed once per tick, so a guide must call MakeRoomForKeys every frame
		// to keep the bar lifted; one missed frame lets it ease back down.
		float requestedReserve = requestedGuideSpace; requestedGuideSpace = 0f;
		Hud hud = Hud.instance; HotkeyBar source = hud ? hud.GetComponentInChildren<HotkeyBar>(true) : null;
		// Vanilla is a valid saved choice, not a failure path: release our mask
		// immediately so its local action bar owns the screen again.
		if (settings.Hud.Value != HudStyle.Ironbound || !settings.ActionBar.Value || !source) { Dispose(); return; }
		// Rebuild when the native bar is replaced, our root is gone or the
		// margins changed.
		if (original != source || !root || builtMargins != Margins)
		{
			Dispose(); original = source; Build(hud.m_rootObject.transform);
			// Remember whether the CanvasGroup was ours, so Dispose destroys only one it added and
			// otherwise just restores the saved values.
			mask = source.GetComponent<CanvasGroup>(); ownsMask = !mask;
			if (!mask) mask = source.gameObject.AddComponent<CanvasGroup>();
			// Capture the native values before the first write below, so Dispose can hand them
			// back unchanged.
			oldAlpha = mask.alpha; oldBlocks = mask.blocksRaycasts; oldInteractable = mask.interactable;
		}
		// Reapplied every tick so anything else that resets the native group cannot make the
		// hidden bar show or take clicks again.
		mask.alpha = 0f; mask.blocksRaycasts = false; mask.interactable = false;
		Player player = Player.m_localPlayer;
		bool visible = player && !player.IsDead() && original.gameObject.activeInHierarchy;
		root.gameObject.SetActive(visible); Shown = visible ? root : null; KeyDockInset = visible ? PaddingY : 0f; if (!visible) return;
		// Shrink the bar to fit the screen width when needed.
		RectTransform screen = (RectTransform)root.parent;
		// Width is in unscaled units, so the fit is screen width less 20 over Width; with Width
		// 800 on a 700 wide screen the scale is capped at 0.85.
		float scale = Mathf.Min(settings.ActionBarScale.Value, (screen.rect.width - 20f) / Width); root.localScale = Vector3.one * scale;
		// Keep the scaled bar on screen horizontally with an 8 pixel margin.
		float halfX = Mathf.Max(0f, (screen.rect.width - Width * scale) * 0.5f - 8f);
		float availableY = Mathf.Max(0f, screen.rect.height - Height * scale);
		// Ease the bar upward by the room guides asked for beyond its own padding.
		float target = Mathf.Clamp(settings.ActionBarBottom.Value, 0f, availableY);
		// Only the room beyond the bar's scaled bottom padding and its configured height counts,
		// and the lift never pushes the top past the screen.
		float targetLift = Mathf.Clamp(requestedReserve - PaddingY * scale - target, 0f, availableY - target);
		guideLift = Mathf.SmoothDamp(guideLift, targetLift, ref guideVelocity, 0.16f, float.PositiveInfinity, Time.unscaledDeltaTime);
		// SmoothDamp approaches the target without reaching it, so snap once within 0.05 to stop
		// endless tiny moves.
		if (Mathf.Abs(guideLift - targetLift) < 0.05f && Mathf.Abs(guideVelocity) < 0.05f)
		{ guideLift = targetLift; guideVelocity = 0f; }
		root.anchoredPosition = new Vector2(Mathf.Clamp(settings.ActionBarX.Value, -halfX, halfX),
			Mathf.Clamp(target + guideLift, 0f, availableY));
		bool gamepad = ZInput.IsGamepadActive(); Inventory inventory = player.GetInventory();
		// Rebinding does not fire a refresh hook. A once-per-second poll keeps
		// this identical to native chrome rather than making every frame do a
		// localisation lookup that will almost never produce new text.
		if (Time.unscaledTime >= nextKeyRefresh)
		{
			// Gamepad or not, the inventory hint uses the bound key, falling back to "TAB".
			nextKeyRefresh = Time.unscaledTime + 1f; inventoryKey.text = KeyName("Inventory", "TAB");
		}
		EquippedCard = null; // set below to the equipped slot, preferring the current weapon
		for (int index = 0; index < cells.Count; index++)
		{
			// Slot index maps to inventory column index on row zero, so the eight cells track the
			// first row of the grid.
			Cell cell = cells[index]; ItemDrop.ItemData item = inventory.GetItemAt(index, 0);
			bool worn = item != null && player.IsItemEquiped(item);
			// Breaking means durability below ten percent; such slots get the red border and dark
			// plate even when not equipped.
			bool broken = item != null && item.m_shared.m_useDurability && item.GetDurabilityPercentage() < 0.1f;
			// The first equipped slot wins unless a later one holds the current weapon.
			if (worn && (!EquippedCard || item == player.GetCurrentWeapon())) EquippedCard = cell.Rect;
			cell.Key.text = gamepad || item == null ? "" : (index + 1).ToString();
			// With | binding tighter than ||, this reads (empty or worn) or broken; each of those
			// hides the plain background.
			cell.Background.color = item == null | worn || broken ? Color.clear : Color.white;
			cell.Icon.enabled = item != null; cell.Icon.sprite = item?.GetIcon();
			cell.Edge.sprite = item == null ? theme.HudActionEmptyEdge : theme.HudActionEdge;
			cell.Edge.color = item == null ? Palette.Hex(0x64695E, 0.65f) : Palette.Hex(0x626B64, 0.45f);
			// Cooldown from the consumable's status effect, or any active effect
			// sharing its category.
			float remaining = 0, total = 0; StatusEffect effect = item?.m_shared.m_consumeStatusEffect;
			// A consumable shares its cooldown with any active effect of the same category, so the
			// longest remaining time among them drives the sweep.
			if (effect) foreach (StatusEffect status in player.GetSEMan().GetStatusEffects())
				if (status.NameHash() == effect.NameHash() || (!string.IsNullOrEmpty(effect.m_category) && status.m_category == effect.m_category))
					if (status.GetRemaningTime() > remaining) { remaining = status.GetRemaningTime(); total = status.m_ttl; }
			// A zero ttl would divide by zero, so the sweep is left empty when total is zero.
			cell.Cooldown.enabled = remaining > 0; cell.Cooldown.fillAmount = total > 0 ? Mathf.Clamp01(remaining / total) : 0;
			cell.Timer.text = remaining > 0 ? StatusEffect.GetTimeString(remaining) : "";
			cell.Icon.color = Palette.WithAlpha(Color.white, remaining > 0 ? 0.35f : 1f);
			cell.Count.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
			string quality = item != null && item.m_quality > 1 ? item.m_quality.ToString() : "";
			if (cell.Quality.text != quality)
			{
				cell.Quality.text = quality;
				// Only re-measure when the text changes; the star sits just left of the
				// right-aligned number, e.g. a 12 unit wide "3" puts it at 48 - 12 - 9 = 27.
				float width = Mathf.Ceil(cell.Quality.GetPreferredValues(quality).x);
				((RectTransform)cell.LevelStar.transform).anchoredPosition = new Vector2(48f - width - 9f, -7f);
			}
			cell.LevelStar.enabled = quality.Length > 0;
			cell.Queued.text = item != null && player.IsEquipActionQueued(item) ? "…" : "";
			// X snaps to the grid each tick while Y eases so an equipped slot rises 6 units; the
			// exponent keeps the easing rate independent of frame time.
			cell.Rect.anchoredPosition = new Vector2(Start + index * (Slot + Gap), Mathf.Lerp(cell.Rect.anchoredPosition.y, -Top + (worn ? 6 : 0), 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime)));
			cell.Equipped.enabled = worn | broken; cell.Equipped.color = broken ? Palette.Hex(0x291D1B, 0.58f) : Palette.Hex(0x2B271B, 0.58f); cell.Key.color = broken ? Palette.Bone : Palette.Hex(0x9A978B);
			cell.LevelStar.color = Palette.GoldBright; cell.Ring.enabled = broken | worn || (gamepad && Selected(original) == index);
			// Equipped, breaking and gamepad-selected slots get a border; the
			// equipped plate replaces the plain background.
			cell.Ring.sprite = item == null ? theme.HudActionEmptyEdge : theme.HudActionEdge; cell.Ring.color = broken ? Palette.Hex(0xA43E35, 1f) : gamepad && Selected(original) == index ? Palette.Bone : Palette.Hex(0xD4A955, 1f);
			bool durability = item != null && item.m_shared.m_useDurability;
			cell.DurabilityTrack.enabled = cell.Durability.enabled = durability;
			if (durability)
			{
				float amount = Mathf.Clamp01(item.GetDurabilityPercentage());
				// The bar shrinks from the full 38 unit track width (58 minus two 10 unit insets);
				// at half durability it is 19 wide.
				cell.Durability.rectTransform.sizeDelta = new Vector2(Slot - ContentInset * 2f, 2f) * new Vector2(amount, 1f);
				cell.Durability.color = broken ? Palette.Health : amount < 0.25f ? Palette.Ember : Palette.Success;
			}
		}
		foreach (TextOutline outline in textOutlines) outline.Sync();
	}
	// Guides request vertical room; the bar eases upward by the part of it
	// that exceeds its own padding on the next tick.
	internal static void MakeRoomForKeys(float space)
	{
		// Requests are ignored while the bar is hidden, so a stale value cannot lift it when it
		// next appears.
		if (Shown) requestedGuideSpace = Mathf.Max(0f, space);
	}
	private void Build(Transform parent)
	{
		// Reset the timer so the inventory key label is filled on the first tick after a rebuild.
		root = Ugui.Node(parent, "Ironbound Action Bar"); builtMargins = Margins; nextKeyRefresh = 0f;
		root.pivot = root.anchorMin = root.anchorMax = new Vector2(0.5f, 0f); root.sizeDelta = new Vector2(Width, Height);
		for (int i = 0; i < 8; i++)
		{
			int index = i;
			// Each slot is a button that forwards its click to the native hotbar.
			UnityEngine.UI.Button button = Ugui.At<UnityEngine.UI.Button>(Ugui.Button(root, "Action " + (i + 1), theme.HudActionSlot, theme.HudActionSlot, () => { if (Player.m_localPlayer && original && !UiState.WindowOpen) Click.Invoke(original, new object[] { Player.m_localPlayer, index }); }), Start + i * (Slot + Gap), Top, Slot, Slot);
			button.transition = Selectable.Transition.ColorTint; ColorBlock colors = button.colors;
			colors.normalColor = Palette.HudGlass; colors.highlightedColor = Palette.Hex(0x1C2221, 0.68f); colors.selectedColor = colors.highlightedColor; colors.pressedColor = Palette.Hex(0x292F2B, 0.72f); colors.colorMultiplier = 1;
			colors.fadeDuration = 0.1f; button.colors = colors;
			Transform slotRoot = button.transform;
			Image edge = Ugui.Stretch<Image>(Ugui.Image(slotRoot, "Slot edge", theme.HudActionEdge, Palette.Hex(0x626B64, 0.45f)), 0, 0);
			Image worn = Ugui.Stretch<Image>(Ugui.Image(slotRoot, "Equipped or breaking", theme.HudActionSlot, Palette.Hex(0x2B271B, 0.58f)), 0, 0);
			Cell cell = new Cell { Rect = (RectTransform)button.transform, Background = button.image, Edge = edge, Icon = Ugui.At<Image>(Ugui.ItemIcon(Ugui.Image(slotRoot, "Item", null, Color.white)), 11f, ContentInset, 36f, 36f),
				Ring = Ugui.Stretch<Image>(Ugui.Image(slotRoot, "Active Border", theme.HudActionEdge, Palette.Hex(0xD4A955, 1f)), 0, 0),
				Equipped = worn, Cooldown = Ugui.Stretch<Image>(Ugui.Image(slotRoot, "Cooldown sweep", theme.HudActionSlot, Palette.WithAlpha(Color.black, 0.35f)), 0, 0),
				Timer = Ugui.Stretch<TMP_Text>(Ugui.Text(slotRoot, "Cooldown remaining", "", theme.Numbers, HeaderBaseline, Palette.Bone, TextAlignmentOptions.Center), 0, 0),
				DurabilityTrack = Ugui.At<Image>(Ugui.Image(slotRoot, "Durability track", theme.White, Palette.Hex(0x343833, 1f)), ContentInset, Slot - ContentInset, Slot - ContentInset * 2f, 2f),
				Durability = Ugui.At<Image>(Ugui.Image(slotRoot, "Durability", theme.White, Palette.Success), ContentInset, Slot - ContentInset, Slot - ContentInset * 2f, 2f),
				Key = Ugui.At<TMP_Text>(Ugui.Text(slotRoot, "Key", "", theme.Strong, 11f, Palette.Muted, TextAlignmentOptions.BaselineLeft), ContentInset, HeaderBaseline, 16f, 0),
				Count = Ugui.At<TMP_Text>(Ugui.Text(slotRoot, "Stack", "", theme.Numbers, 13f, Palette.Bone, TextAlignmentOptions.BottomRight), 4f, 32f, 50f, 19f),
				LevelStar = Ugui.At<Image>(Ugui.Image(slotRoot, "Level star", theme.HudStar, Palette.GoldBright), 33f, 7f, 7f, 7f),
				Quality = Ugui.At<TMP_Text>(Ugui.Text(slotRoot, "Quality", "", theme.Numbers, ContentInset, Palette.GoldBright, TextAlignmentOptions.BaselineRight), 30f, 14f, 18f, 0),
				Queued = Ugui.At<TMP_Text>(Ugui.Text(slotRoot, "Queued", "", theme.Strong, 18f, Palette.Bone, TextAlignmentOptions.Center), Slot - 43f, HeaderBaseline, 28f, 20f) };
			// Let key and quality labels overflow their rectangles instead of
			// wrapping or clipping.
			cell.Key.overflowMode = cell.Quality.overflowMode = TextOverflowModes.Overflow;
			// Radial fill from the top lets fillAmount drive a clockwise sweep that empties as the
			// cooldown runs down.
			cell.Cooldown.type = Image.Type.Filled; cell.Cooldown.fillMethod = Image.FillMethod.Radial360; cell.Cooldown.fillOrigin = (int)Image.Origin360.Top;
			foreach (TMP_Text label in new[] { cell.Key, cell.Quality, cell.Count, cell.Timer, cell.Queued })
				textOutlines.Add(new TextOutline(label, false));
			cells.Add(cell);
		}
		// Backpack marker to the right of the slots, with the inventory key
		// shown on a plate beside it.
		float indicatorX = Start + 8f * Slot + 7f * Gap + PaddingX + 12f, indicatorY = Top + Slot * 0.5f;
		Image packRim = Ugui.At<Image>(Ugui.Image(root, "Pack Rim", theme.Diamond, Palette.Gold), indicatorX, indicatorY - 17f, 34f, 34f);
		Image packCore = Ugui.At<Image>(Ugui.Image(root, "Pack Core", theme.Diamond, Palette.HudGlass), indicatorX + 2f, indicatorY - 15f, 30f, 30f);
		Image packIcon = Ugui.At<Image>(Ugui.Image(root, "Pack", theme.HudBackpack, Palette.Bone), indicatorX + 7f, indicatorY - ContentInset, 20f, 20f);
		Image inventoryKeyPlate = Ugui.At<Image>(Ugui.Image(root, "Inventory Key", theme.Button, Palette.WithAlpha(Color.white, 0.58f)), indicatorX + 42f, indicatorY - 11f, 40f, 22f);
		inventoryKey = Ugui.Stretch<TMP_Text>(Ugui.Text(inventoryKeyPlate.transform, "Label", "", theme.Strong, 12f, Palette.Bone, TextAlignmentOptions.Center), 2f, 0f, 2f, 0f);
		inventoryKey.overflowMode = TextOverflowModes.Overflow;
		textOutlines.Add(new TextOutline(inventoryKey, false));
	}
	// Native keybinds arrive as ~MODIFIER~KEY sequences; Valheim's own
	// hotbar tooltips run GetBoundKeyString through localisation to strip
	// them for display, so mirror exactly that rather than parsing.
	private static string KeyName(string action, string fallback)
	{
		// ZInput may not exist yet in an early frame.
		if (ZInput.instance == null) return fallback;
		// The second argument asks for the binding text in its raw form for localisation to clean
		// up.
		string key = ZInput.instance.GetBoundKeyString(action, true);
		if (string.IsNullOrEmpty(key)) return fallback;
		return Localization.instance == null ? key : Localization.instance.Localize(key);
	}

	public void Dispose()
	{
		// Restore the native group first so the game's bar is usable again even if our root is
		// already gone.
		if (mask) { mask.alpha = oldAlpha; mask.blocksRaycasts = oldBlocks; mask.interactable = oldInteractable; if (ownsMask) UnityEngine.Object.Destroy(mask); }
		if (root) UnityEngine.Object.Destroy(root.gameObject);
		// Static state is cleared only when it points at this instance's root, so another bar's
		// published state is left alone.
		if (Shown == root) { Shown = null; KeyDockInset = 0; requestedGuideSpace = 0f; }
		guideLift = guideVelocity = 0f; root = null; EquippedCard = null; mask = null; original = null; cells.Clear(); textOutlines.Clear();
	}
}
