/*
 * Takes over the game's top-left, centre and unlock messages and redraws them as its own HUD
 * widgets, while still writing the game's message log. The two Harmony prefixes check
 * NotificationFeed.Instance.Active and, when it is true, hand each call to the feed and skip the
 * stock method. The feed keeps up to four fading text cards and one skill toast under the current
 * HUD root, and passes pickups and unlocks to ItemNotifications and centre text to CentreMessages.
 * Tick rebuilds those objects whenever the HUD root changes or a piece is gone, then expires, lays
 * out and ticks them. PickupQueue merges repeated pickups by name, and NotificationPlacement sets
 * a panel beside the minimap.
 */
using System;
using System.Collections.Generic;
using Ironbound.Configuration;
using Ironbound.UI;
using Ironbound.UI.Windows;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD;

internal sealed class NotificationFeed : IDisposable
{
	/// <summary>
	/// Cards are 46 high and stack at a 52 pitch (height plus spacing). Life is each entry's
	/// lifetime in unscaled seconds, and CardOpacity is the alpha of the card surface colours.
	/// </summary>
	private const float Width = 360f, Height = 46f, Spacing = 6f, Life = 4f, CardOpacity = .58f;
	private readonly Ironbound.Configuration.InterfaceSettings settings;
	private readonly Theme theme;
	private GameObject hudRoot;
	private RectTransform root, skillRoot;
	private readonly List<Entry> entries = new();
	private Entry skill;
	private CentreMessages centre;
	private ItemNotifications items;
	/// <summary>
	/// Set by the most recently constructed feed; the Harmony prefixes find the feed through this
	/// field.
	/// </summary>
	internal static NotificationFeed Instance;
	/// <summary>
	/// True while the feed is wanted and a pickup card or a skill toast is on screen.
	/// </summary>
	internal bool VitalsSpaceBusy => Wanted && ((items?.HasPickup ?? false) || skill != null);

	internal NotificationFeed(Ironbound.Configuration.InterfaceSettings settings, Theme theme)
	{
		this.settings = settings;
		this.theme = theme;
		Instance = this;
	}

	internal bool Active
	{
		// Runs Tick when root is missing or the HUD root has been swapped, so a patch can ask
		// before any Tick has built the UI. The result is whether root exists afterwards.
		get
		{
			if (!Wanted || !Hud.instance) return false;
			if (!root || hudRoot != Hud.instance.m_rootObject) Tick();
			return root;
		}
	}

	/// <summary>
	/// An explicit Ironbound or Vanilla choice decides outright; any other value follows the global
	/// HUD style.
	/// </summary>
	private bool Wanted => settings.NotificationStyle.Value switch
	{
		PanelStyle.Ironbound => true,
		PanelStyle.Vanilla => false,
		_ => settings.Hud.Value == HudStyle.Ironbound
	};

	internal void Tick()
	{
		GameObject current = Hud.instance ? Hud.instance.m_rootObject : null;
		// Everything built under the old HUD root is torn down before the new root is adopted.
		if (current != hudRoot) { Dispose(); hudRoot = current; }
		if (!hudRoot || !Wanted) { Dispose(); return; }
		// If any piece is gone, the whole set is rebuilt so no half-built state remains. Dispose
		// runs first so old objects are not left behind.
		if (!root || !skillRoot || items == null || !items.Alive)
		{
			Dispose();
			root = hudRoot.transform.Node("Ironbound Notifications");
			skillRoot = hudRoot.transform.Node("Ironbound Skill Toasts");
			skillRoot.sizeDelta = new(Width, 52f);
			centre = new(theme, hudRoot.transform);
			items = new(theme, hudRoot.transform);
		}

		// Unscaled time keeps cards expiring on schedule when the game's time scale changes.
		float now = Time.unscaledTime;
		// Walking backwards lets RemoveAt drop expired entries without skipping the next one.
		for (int i = entries.Count - 1; i >= 0; i--)
			if (now - entries[i].Born >= Life) { entries[i].Destroy(); entries.RemoveAt(i); }
		// Three entries give 3 * 52 - 6 = 150. With no entries the value is -6, which is clamped
		// to 0.
		float height = Mathf.Max(0f, entries.Count * 52f - Spacing);
		root.sizeDelta = new(Width, height);
		settings.Notifications.Apply(root);
		settings.SkillToast.Apply(skillRoot);
		root.localScale = skillRoot.localScale = Vector3.one * settings.HudScale.Value;
		// The toast scale is capped so its width fits the screen less 32. For example, a 768-wide
		// screen, a 560-wide toast and HudScale 1.5 give min(1.5, 736 / 560) ≈ 1.31.
		if (hudRoot.transform is RectTransform screen)
			skillRoot.localScale = Vector3.one * Mathf.Min(settings.HudScale.Value,
				Mathf.Max(1f, screen.rect.width - 32f) / skillRoot.rect.width);
		// With the default placement the skill toast sits just above the vitals, raised
		// further while a pickup card is shown; a position the player chose wins.
		RectTransform vitals = IronboundHud.ShownVitals;
		// The default placement is recognised only by these exact configured values: BottomCenter,
		// MarginX 0 and MarginY 228.
		if (vitals && vitals.gameObject.activeInHierarchy
			&& settings.SkillToast.Position.Value == ScreenAnchor.BottomCenter
			&& settings.SkillToast.MarginX.Value == 0f && settings.SkillToast.MarginY.Value == 228f)
		{
			// Puts the toast at the top centre of the vitals panel in world space, then lifts it
			// 76 vitals units when a pickup card is up, or 12 otherwise.
			skillRoot.position = vitals.TransformPoint(new(vitals.rect.center.x, vitals.rect.yMax, 0f));
			skillRoot.position += vitals.TransformVector(new(0f, (items?.HasPickup ?? false) ? 76f : 12f, 0f));
			Utils.ClampUIToScreen(skillRoot);
		}
		// A user-hidden HUD only hides the roots; expiry and ticking below still run.
		root.gameObject.SetActive(!Hud.IsUserHidden());
		skillRoot.gameObject.SetActive(!Hud.IsUserHidden());
		// Entry i slides toward y = -i * 52, so the oldest card is at the top and the newest at
		// the bottom.
		for (int i = 0; i < entries.Count; i++) entries[i].Place(i * 52f, now, settings.Notifications);
		if (skill != null)
		{
			if (now - skill.Born >= Life) { skill.Destroy(); skill = null; }
			else skill.Place(0f, now, settings.SkillToast);
		}
		items.Tick(settings.HudScale.Value);
		centre.Tick(settings.HudScale.Value, items.ActiveUnlock);
	}

	public void Dispose()
	{
		// Each object is deactivated before Destroy because Destroy only takes effect at the end
		// of the frame. Calling this again finds nulls and does no more.
		foreach (Entry entry in entries) entry.Destroy();
		entries.Clear();
		skill?.Destroy();
		skill = null;
		items?.Dispose();
		items = null;
		centre?.Dispose();
		centre = null;
		if (root) { root.gameObject.SetActive(false); UnityEngine.Object.Destroy(root.gameObject); }
		if (skillRoot) { skillRoot.gameObject.SetActive(false); UnityEngine.Object.Destroy(skillRoot.gameObject); }
		root = skillRoot = null;
	}

	private void Add(Entry entry)
	{
		// A fifth card evicts the oldest one, at index 0, so at most four are shown.
		if (entries.Count == 4) { entries[0].Destroy(); entries.RemoveAt(0); }
		entries.Add(entry);
	}

	/// <summary>
	/// One card or skill pill. Text and Icon let Message recognise a repeat, and the CanvasGroup
	/// drives the fade.
	/// </summary>
	private sealed class Entry
	{
		internal readonly string Text;
		internal Sprite Icon;
		internal float Born;
		private readonly RectTransform rect;
		private readonly CanvasGroup fade;
		private readonly TextMeshProUGUI count;
		private int amount;

		internal bool HasAmount => amount > 0;

		private Entry(Theme theme, RectTransform rect, string text, Sprite icon,
			TextMeshProUGUI count, int amount)
		{
			this.rect = rect;
			Text = text;
			Icon = icon;
			this.count = count;
			this.amount = amount;
			Born = Time.unscaledTime;
			fade = rect.gameObject.AddComponent<CanvasGroup>();
			fade.blocksRaycasts = fade.interactable = false;
			// Starting at alpha 0 lets Place fade the entry in from its Born time.
			fade.alpha = 0f;
			ShowAmount();
		}

		internal static Entry Card(Theme theme, Transform parent, Sprite icon, string topic,
			string text, Color accent, Color surface, int amount)
		{
			RectTransform root = parent.Node("Notification").At(0f, 0f, Width, Height);
			root.Image("Glass", theme.PackSurface, surface, false).Stretch(0f, 0f, 0f, 0f);
			root.Image("Edge", theme.PackEdge,
				Palette.WithAlpha(accent, .45f), false).Stretch(0f, 0f, 0f, 0f);
			root.Image("Icon well", theme.HudKeySurface, Palette.Hex(790289, .4f), false).At(8f, 8f, 30f, 30f);
			root.Image("Icon rim", theme.HudKeyEdge, Palette.WithAlpha(accent, .65f), false).At(8f, 8f, 30f, 30f);
			root.Image("Icon", icon ?? theme.Diamond,
				icon ? Color.white : Palette.Muted, false).At(15f, 15f, 16f, 16f).ItemIcon();
			// With a topic, the text line moves down to y 20 and shrinks from 36 to 22 high to
			// make room.
			if (topic.Length > 0)
				root.Text("Topic", topic, theme.Strong, 10f, accent,
					TextAlignmentOptions.Left, 1.5f, false).At(48f, 5f, 300f, 15f);
			var label = root.Text("Text", text, theme.Strong, 13f, Palette.Bone,
					TextAlignmentOptions.Left, 0f, true)
				.At(48f, topic.Length > 0 ? 20f : 5f, 260f, topic.Length > 0 ? 22f : 36f);
			label.enableAutoSizing = true;
			label.fontSizeMin = 10f;
			label.fontSizeMax = 13f;
			// The count label is right-aligned in the last 36 units of the 360-wide card and stays
			// empty until amount is positive.
			var count = root.Text("Amount", "", theme.Numbers, 13f,
					InventoryCategories.Gold, TextAlignmentOptions.Right, 0f, false)
				.At(312f, 0f, 36f, Height);
			return new(theme, root, text, icon, count, amount);
		}

		internal static Entry Pill(Theme theme, RectTransform parent, string text)
		{
			RectTransform root = parent.Node("Skill improved").At(0f, 0f, Width, 52f);
			root.Image("Glass", theme.SkillPill,
				Palette.Hex(790289, CardOpacity), false).Stretch(0f, 0f, 0f, 0f);
			root.Image("Edge", theme.SkillPillEdge,
				Palette.Hex(0x626b64, .55f), false).Stretch(0f, 0f, 0f, 0f);
			root.Image("Badge", theme.Disc, InventoryCategories.Gold, false)
				.At(11f, 11f, 30f, 30f);
			root.Image("Arrow", theme.SkillUp, Palette.Hex(0x101719, 1), false)
				.At(18f, 18f, 16f, 16f).preserveAspect = true;
			// The pill's width follows its text. For example, a caption 100 wide gives left = 173;
			// a value 150 wide then gives min(173 + 150 + 20, 560) = 343, leaving the value 150.
			// The parent takes the same size, which Tick then reads for its scale cap.
			var caption = root.Text("Caption", Localization.instance.Localize("$msg_skillup"),
				theme.Body, 14f, Palette.Muted, TextAlignmentOptions.Left, 0f, false);
			float captionWidth = Mathf.Clamp(caption.preferredWidth, 60f, 180f);
			caption.At(53f, 0f, captionWidth, 52f);
			caption.enableAutoSizing = true;
			caption.fontSizeMin = 11f;
			caption.fontSizeMax = 14f;
			// Any colon-space in the text becomes a single space, so "Run: 42" shows as "Run 42".
			var value = root.Text("Skill", text.Replace(": ", " "), theme.Heading, 18f,
				Palette.Bone, TextAlignmentOptions.Right, 0f, false);
			float left = 53f + captionWidth + 20f;
			float width = Mathf.Min(left + value.preferredWidth + 20f, 560f);
			root.sizeDelta = parent.sizeDelta = new(width, 52f);
			value.At(left, 0f, width - left - 20f, 52f);
			value.enableAutoSizing = true;
			value.fontSizeMin = 12f;
			value.fontSizeMax = 18f;
			return new(theme, root, text, null, null, 0);
		}

		internal void Bump(int more)
		{
			// Negative amounts add nothing. Born is set 0.15 s back, so the fade-in factor is
			// already 1 and the card stays fully visible while its life restarts.
			amount += Mathf.Max(0, more);
			Born = Time.unscaledTime - .15f;
			ShowAmount();
		}

		private void ShowAmount()
		{
			// Pills have no count label, so this does nothing for them.
			if (count) count.text = amount > 0 ? "×" + amount : "";
		}

		internal void Place(float y, float now, HudPlacement placement)
		{
			// The entry moves 1 - exp(-18 * dt) of the remaining distance each frame; at 60 fps
			// that is about 26%, whatever the frame rate.
			rect.anchoredPosition = Vector2.Lerp(rect.anchoredPosition, new(0f, -y),
				1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
			float age = now - Born;
			// The entry fades in over 0.15 s and out over the last 0.3 s. At age 3.85 the alpha is
			// (4 - 3.85) / 0.3 = 0.5.
			fade.alpha = Mathf.Clamp01(age / .15f) * Mathf.Clamp01((Life - age) / .3f);
		}

		internal void Destroy()
		{
			// Returns early when Unity has already destroyed the object.
			if (!rect) return;
			rect.gameObject.SetActive(false);
			UnityEngine.Object.Destroy(rect.gameObject);
		}
	}

	internal void Unlock(Sprite icon, string topic, string name)
	{
		// Does nothing until Tick has built the item notifications.
		items?.Unlock(icon, topic, name);
	}

	internal void Pickup(string name, int amount)
	{
		items?.Pickup(name, amount);
	}

	/// <summary>
	/// Wraps the text in TextMeshPro bold tags.
	/// </summary>
	internal static string Highlight(string text) => "<b>" + text + "</b>";

	internal void SkillImproved(Sprite icon, string raw)
	{
		if (!skillRoot) return;
		string text = Localization.instance.Localize(raw);
		// For example, "$skill_run: 40" captures run and 40. Level 40 is a positive multiple of
		// 10, so it becomes a centre milestone and any pill is cleared. Level 42 shows as a pill
		// instead.
		var match = System.Text.RegularExpressions.Regex.Match(raw, @"\$skill_(\w+):\s*(\d+)");
		if (match.Success && int.TryParse(match.Groups[2].Value, out int level) && level > 0 && level % 10 == 0)
		{
			string skillName = Localization.instance.Localize("$skill_" + match.Groups[1].Value);
			string description = "";
			// The captured name is parsed without regard to case, then looked up in the local
			// player's skill list to get its localised description. Without a match the
			// description stays empty.
			if (Enum.TryParse(match.Groups[1].Value, true, out Skills.SkillType type)
				&& Player.m_localPlayer)
			{
				var skills = Player.m_localPlayer.GetSkills().m_skills;
				var definition = skills.Find(s => s.m_skill == type);
				if (definition != null) description = Localization.instance.Localize(definition.m_description);
			}
			centre.Skill(skillName, level, description);
			skill?.Destroy();
			skill = null;
			return;
		}
		// Only one skill pill exists at a time; a newer one replaces it.
		skill?.Destroy();
		skill = Entry.Pill(theme, skillRoot, text);
	}

	internal void Centre(string raw) => centre?.System(raw);

	internal void Preview(string kind)
	{
		switch (kind)
		{
			case "clear":
				// Clears what is on screen but keeps the roots and helpers, unlike Dispose.
				foreach (Entry entry in entries) entry.Destroy();
				entries.Clear();
				skill?.Destroy();
				skill = null;
				centre?.Clear();
				items?.Clear();
				break;
			case "pickup":
				string wood = ObjectDB.instance?.GetItemPrefab("Wood")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared.m_name ?? "Wood";
				string localized = Local(wood);
				// Two pickups of the same item show how amounts merge.
				Pickup(localized, 2);
				Pickup(localized, 3);
				break;
			case "unlock": Unlock(null, "New recipe", "Bronze Mace · Forge"); break;
			case "rested": Message(null, "You feel rested", 0, "rested"); break;
			case "wet": Message(null, "You are wet", 0, "wet"); break;
			case "warning": Message(null, "Inventory full", 0, "inventoryfull"); break;
			case "skill": SkillImproved(null, "$skill_run: 42"); break;
			case "milestone": SkillImproved(null, "$skill_run: 40"); break;
			case "system": Centre("Your bed is too far from a fire"); break;
			case "blocked": Centre("Building blocked · enemies nearby"); break;
			case "failure": centre?.System("Not enough stamina", true); break;
			// Any other kind is left to the centre messages' own previews.
			default: centre?.Preview(kind); break;
		}
	}

	private static string Local(string raw) => Localization.instance.Localize(raw);

	internal void Message(Sprite icon, string text, int amount, string raw = "")
	{
		if (!root) return;
		// A message merges into a live card only when the text, the icon and whether it has an
		// amount all match; the card's count grows and its life restarts.
		foreach (Entry entry in entries)
			if (entry.Text == text && entry.Icon == icon && entry.HasAmount == amount > 0 &&
				Time.unscaledTime - entry.Born < Life)
			{
				entry.Bump(amount);
				return;
			}
		// The wet and rested checks ignore case, but the inventory keys must match exactly. The
		// accent prefers inventory over wet over rested, while the fallback icon prefers wet, then
		// rested, then inventory.
		bool wet = raw.IndexOf("wet", StringComparison.OrdinalIgnoreCase) >= 0;
		bool inventory = raw.Contains("inventoryfull") || raw.Contains("noroom") || raw.Contains("freez");
		bool rested = raw.IndexOf("rested", StringComparison.OrdinalIgnoreCase) >= 0;
		Color accent = inventory ? Palette.Hex(0xd64a3e, 1f) : wet ? Palette.Hex(0x8fc1e8, 1f) : rested ? InventoryCategories.Gold : Palette.Hex(0x626b64, 1f);
		Color surface = inventory ? Palette.Hex(0x2d100d, CardOpacity) : wet ? Palette.Hex(0x17252d, CardOpacity) : Palette.Hex(0x0c0f11, CardOpacity);
		Entry card = Entry.Card(theme, root, icon ?? (wet ? theme.IconDrop : rested ? theme.HudMoon : inventory ? theme.GlyphAlert : null),
			"", text, accent, surface, amount);
		// Icon keeps the caller's icon, not the fallback, so later repeats with the same icon
		// still match.
		card.Icon = icon;
		Add(card);
	}

	internal static void Test()
	{
		// MessageHud only exists once a world is loaded.
		if (!MessageHud.instance)
		{
			Debug.Log("[Ironbound] Load a world before testing notifications.");
			return;
		}
		var sword = ObjectDB.instance?.GetItemPrefab("SwordIron")?.GetComponent<ItemDrop>()?.m_itemData;
		var wood = ObjectDB.instance?.GetItemPrefab("Wood")?.GetComponent<ItemDrop>()?.m_itemData;
		// Sends samples through MessageHud itself, so they pass through the patches below. The two
		// wood messages should merge into a single pickup.
		MessageHud.instance.QueueUnlockMsg(sword?.GetIcon(), "$msg_newrecipe", sword?.m_shared.m_name ?? "Iron sword");
		MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_added " + (wood?.m_shared.m_name ?? "Wood"), 3, wood?.GetIcon(), false, true);
		MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_added " + (wood?.m_shared.m_name ?? "Wood"), 2, wood?.GetIcon(), false, true);
		MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "The path ahead is clear", 0, null, false, true);
		MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_run: 42", 0, null, false, true);
	}
}

[HarmonyLib.HarmonyPatch(typeof(MessageHud), nameof(MessageHud.QueueUnlockMsg))]
internal static class UnlockMessagePatch
{
	private static readonly System.Reflection.MethodInfo AddLog =
		HarmonyLib.AccessTools.Method(typeof(MessageHud), "AddLog");

	/// <summary>
	/// Returning false skips the stock unlock display. AddLog is found by reflection, so when the
	/// lookup returns null no log entry is written.
	/// </summary>
	private static bool Prefix(MessageHud __instance, Sprite icon, string topic, string description)
	{
		var feed = NotificationFeed.Instance;
		if (feed == null || !feed.Active) return true;
		var localization = Localization.instance;
		feed.Unlock(icon, localization.Localize(topic), localization.Localize(description));
		// The log entry gets the raw, unlocalised topic and description.
		AddLog?.Invoke(__instance, new object[] { topic + ": " + description });
		return false;
	}
}

[HarmonyLib.HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
internal static class TopLeftMessagePatch
{
	private static readonly System.Reflection.MethodInfo AddLog =
		HarmonyLib.AccessTools.Method(typeof(MessageHud), "AddLog");

	private static bool Prefix(MessageHud __instance, MessageHud.MessageType type,
		string text, int amount, Sprite icon, bool showDespiteHiddenHUD, bool log)
	{
		var feed = NotificationFeed.Instance;
		bool skill = text.StartsWith("$msg_skillup ", StringComparison.Ordinal);
		// Only TopLeft and Center messages are taken over; other types go to the stock method.
		if (type is not (MessageHud.MessageType.TopLeft or MessageHud.MessageType.Center)
			|| feed == null || !feed.Active) return true;
		// While the user hides the HUD, the stock method runs only for messages that asked to show
		// anyway.
		if (Hud.IsUserHidden()) return showDespiteHiddenHUD;
		string localized = Localization.instance.Localize(text);
		// Routing order: skill-ups, then centre text, then pickups with a positive amount, then
		// everything else as a card.
		if (skill) feed.SkillImproved(icon, text.Substring("$msg_skillup ".Length));
		else if (type == MessageHud.MessageType.Center) feed.Centre(text);
		else if (amount > 0 && text.StartsWith("$msg_added ", StringComparison.Ordinal))
			feed.Pickup(Localization.instance.Localize(text.Substring("$msg_added ".Length)), amount);
		else
		{
			// Bold just the $item_ subject, not the whole notification.
			string marked = text;
			// Scans from "$item_" over letters, digits, '$' and '_'. In "Got $item_wood." the key
			// "$item_wood" stops at the period and is replaced by its bolded localised name.
			int subject = text.IndexOf("$item_", StringComparison.Ordinal);
			if (subject >= 0)
			{
				int end = subject;
				while (end < text.Length && (char.IsLetterOrDigit(text[end])
					|| text[end] == '$' || text[end] == '_')) end++;
				string key = text.Substring(subject, end - subject);
				marked = text.Substring(0, subject) + NotificationFeed.Highlight(Localization.instance.Localize(key)) + text.Substring(end);
			}
			feed.Message(icon, Localization.instance.Localize(marked), amount, text);
		}
		// The log receives the full localised text, without the bold markup.
		if (log) AddLog?.Invoke(__instance, new object[] { localized });
		return false;
	}
}
/// <summary>
/// Unity's corner order is bottom-left, top-left, top-right, bottom-right, so corners needs at
/// least four slots.
/// </summary>
internal static class NotificationPlacement
{
	// Placed left of the minimap, and dropped below the compass where the two would overlap.
	internal static void BesideMinimap(RectTransform panel, RectTransform parent, Vector3[] corners)
	{
		// These are fallback offsets from the parent's top-right corner, used when the minimap is
		// hidden.
		float right = parent.rect.xMax - 230f, top = parent.rect.yMax - 80f;
		Minimap map = Minimap.instance;
		if (map && map.m_smallRoot.activeInHierarchy)
		{
			((RectTransform)map.m_smallRoot.transform).GetWorldCorners(corners);
			// A visible minimap moves the anchor 16 left of its left edge and 16 below its top.
			right = parent.InverseTransformPoint(corners[0]).x - 16f;
			top = parent.InverseTransformPoint(corners[1]).y - 16f;
		}
		float width = panel.rect.width * panel.localScale.x;
		RectTransform compass = CompassStrip.Shown;
		if (compass && compass.gameObject.activeInHierarchy)
		{
			compass.GetWorldCorners(corners);
			// The panel drops below the compass only when its left edge, right - width, comes
			// within 12 of the compass's right edge.
			if (right - width < parent.InverseTransformPoint(corners[2]).x + 12f) top = Mathf.Min(top,
				parent.InverseTransformPoint(corners[0]).y - 16f);
		}
		panel.position = parent.TransformPoint(new(right, top, 0f));
		Utils.ClampUIToScreen(panel);
	}
}
/// <summary>
/// Holds pickups waiting to be shown, one shown at a time as Current.
/// </summary>
internal sealed class PickupQueue
{
	internal sealed class Item
	{
		internal readonly string Name;
		internal int Amount, Revision;
		internal Item(string name, int amount) { Name = name; Amount = amount; }
	}
	private readonly Queue<Item> pending = new();
	internal Item Current { get; private set; }
	internal bool HasItems => Current != null || pending.Count > 0;
	internal void Add(string name, int amount)
	{
		if (amount <= 0) return;
		// A repeat name merges into Current first, then into the first queued item with that name;
		// a new name is queued at the back.
		Item recent = Current?.Name == name ? Current : null;
		if (recent == null) foreach (Item item in pending) if (item.Name == name) { recent = item; break; }
		if (recent == null) { pending.Enqueue(new(name, amount)); return; }
		// The long sum caps at int.MaxValue instead of overflowing. Revision changes so a reader
		// can tell that the shown amount grew.
		recent.Amount = (int)Math.Min(int.MaxValue, (long)recent.Amount + amount);
		recent.Revision++;
	}
	/// <summary>
	/// Moves to the next queued item, or clears Current when the queue is empty.
	/// </summary>
	internal Item Next() => Current = pending.Count > 0 ? pending.Dequeue() : null;
	internal void Clear() { pending.Clear(); Current = null; }
}
