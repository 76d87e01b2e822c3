/*
 * Builds and drives a replacement heads-up display: vitals bars, a power emblem, food slots, two
 * status strips, key hints and a critical-health vignette. Its parent is either the game's HUD
 * root or a private preview canvas. Each Tick call picks the parent, rebuilds the whole tree
 * through Build when the parent or the power option changes, reads a snapshot (demo data in
 * preview, the local player otherwise) and pushes it into the widgets. DestroyRoot undoes
 * everything Build creates and is shared by Build, Tick and Dispose. The nested Bar and FoodSlot
 * widgets keep their own animation state, timed with unscaled time so they keep moving when game
 * time is scaled.
 */
using System;
using System.Collections.Generic;
using Ironbound.Configuration;
using Ironbound.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD
{
    /// <summary>
    /// Owns every widget it creates. Dispose must run to put the game's own HUD parts back and to
    /// release the stamina hook set in the constructor.
    /// </summary>
    internal sealed class IronboundHud : IDisposable
    {
        /// <summary>
        /// Holds the vitals root only while a live, non-preview snapshot is shown, and null
        /// otherwise. DestroyRoot clears it only if it still points at the root being destroyed.
        /// </summary>
        internal static RectTransform ShownVitals { get; private set; }

        /// <summary>
        /// When true, Tick draws on the private overlay canvas with demo data, whatever the HUD
        /// style setting says.
        /// </summary>
        internal bool Preview { get; set; }

        /// <summary>
        /// Supplies a rect for the key hints panel to dock against. The default returns null,
        /// meaning no external dock, and Tick never asks it in preview.
        /// </summary>
        internal Func<RectTransform> KeysDock = () => null;

        internal IronboundHud(InterfaceSettings settings, Theme theme)
        {
            this.settings = settings;
            this.theme = theme;
            // The stamina bar is index 1 in bars. The length check matters because bars is an
            // empty array between DestroyRoot and the next Build, so a callback arriving then does
            // nothing.
            StaminaFeedbackPatch.Exhausted = () =>
                { if (Active && bars.Length > 1) bars[1].MarkExhausted(); };
        }

        /// <summary>
        /// Live drawing happens only when the HUD style setting selects this HUD. Preview ignores
        /// this check.
        /// </summary>
        internal bool Active => settings.Hud.Value == HudStyle.Ironbound;

        internal void Tick()
        {
            // Order of choice: the preview canvas, then the game's HUD root if this style is
            // active and the game HUD exists, else no parent.
            Transform parent = Preview ? PreviewParent()
                : Active && Hud.instance ? Hud.instance.m_rootObject.transform : null;
            // With nowhere to draw, everything is torn down. The next Tick with a parent then sees
            // no root and rebuilds.
            if (!parent)
            {
                DestroyRoot();
                return;
            }

            // Rebuilds when there is no root yet, when the parent changed (preview switched on or
            // off), or when the emblem's presence no longer matches the power setting, because the
            // emblem is only created inside Build.
            if (!root || root.transform.parent != parent
                || (emblem != null) != settings.HudPower.Value) Build(parent);
            // A null snapshot hides the root and the dependent widgets below, and the method
            // returns before any values are written.
            HudSnapshot? snapshot = Preview
                ? HudSnapshot.Demo(Time.unscaledTime, foods, statuses)
                : HudSnapshot.FromLocalPlayer(foods, statuses);
            root.SetActive(snapshot != null);
            ShownVitals = !Preview && snapshot != null ? (RectTransform)root.transform : null;
            // In live mode the character, food and status widgets hide while the inventory is
            // open. Preview always shows them.
            bool characterVisible = snapshot != null && (Preview || !InventoryGui.IsVisible());
            character.SetVisible(characterVisible);
            powerRoot.gameObject.SetActive(snapshot != null && settings.HudPower.Value);
            foodRoot.gameObject.SetActive(characterVisible && settings.HudFood.Value);
            strip.SetVisible(characterVisible && settings.HudStatus.Value);
            debuffs.SetVisible(characterVisible && settings.HudStatus.Value);
            keys.SetVisible(snapshot != null && settings.HudKeys.Value);
            criticalVignette.gameObject.SetActive(snapshot != null);
            if (snapshot == null) return;
            HudSnapshot current = snapshot.Value;
            if (characterVisible && settings.HudStatus.Value)
            {
                // The lists are cleared and refilled on every pass: debuffs go to the second strip
                // and every other category to the main strip.
                positiveStatuses.Clear();
                harmfulStatuses.Clear();
                foreach (HudStatus status in current.Statuses)
                    (status.Category == StatusCategory.Debuff ? harmfulStatuses : positiveStatuses)
                        .Add(status);
                strip.SetScale(settings.HudScale.Value);
                strip.Place(settings.Status);
                strip.Set(positiveStatuses, current.Comfort);
                debuffs.SetScale(settings.HudScale.Value);
                debuffs.Set(harmfulStatuses, current.Comfort);
                // The debuff strip sits under the compass strip in live mode. Preview passes null.
                debuffs.BelowCompass(Preview ? null : CompassStrip.Shown);
            }
            if (settings.HudKeys.Value)
            {
                // Preview never docks. Live mode first asks the external dock supplier.
                RectTransform dock = Preview ? null : KeysDock();
                bool combatKeys = KeyHintsPanel.ToolActive
                    || (KeyHintsPanel.CombatActive && KeyHintsPanel.HeldWeapon);
                // Docking to the action bar happens only when no external dock was found, the
                // inventory is closed, a tool is active or combat is active with a weapon held,
                // and the action bar is on screen.
                bool dockToolBar = !Preview && dock == null && !InventoryGui.IsVisible()
                    && combatKeys && IronboundActionBar.Shown != null;
                if (dockToolBar) dock = IronboundActionBar.Shown;
                // The status strip rect is passed as a neighbour only while that strip is visible.
                // When Dock returns false, the panel falls back to its own configured scale and
                // position.
                if (!keys.Dock(dock, characterVisible && settings.HudStatus.Value
                        ? strip.Rect : null, true,
                        dockToolBar ? IronboundActionBar.KeyDockInset : 0f))
                {
                    keys.SetScale(settings.HudScale.Value);
                    keys.Place(settings.Keys);
                }
                // Runs after placement so the panel's docked width is known before the action bar
                // is asked to make room.
                keys.Tick(Preview);
                // Pass our finished panel width so the bar's right edge lands exactly at the
                // panel's left edge.
                if (dockToolBar)
                {
                    IronboundActionBar.MakeRoomForKeys(keys.DockSpace);
                    // Re-place immediately instead of waiting for the next HUD pass.
                    keys.Dock(dock, null, true, IronboundActionBar.KeyDockInset);
                }
            }
            // Every child of the root scales by the same factor: a HudScale of 1.25 draws the
            // 513-wide vitals block 641.25 units wide.
            root.transform.localScale = Vector3.one * settings.HudScale.Value;
            if (characterVisible)
                character.Tick(Preview, settings.HudStatus.Value ? strip.Rect.rect.height : 0f);
            powerRoot.localScale = Vector3.one * settings.HudScale.Value;
            settings.Power.Apply(powerRoot);
            foodRoot.localScale = Vector3.one * settings.HudScale.Value;
            // Puts the food panel's top-left corner 24 units right of the power panel's top-right
            // corner, in the power panel's local space.
            foodRoot.position = powerRoot.TransformPoint(
                new Vector3(powerRoot.rect.xMax + 24f, powerRoot.rect.yMax, 0f));
            // If the food panel's right edge would come within 12 units of the parent's right
            // edge, it moves to the power panel's left side. Example at scale 1: parent xMax 960,
            // food x 850, and 850 + 166 = 1016 > 948, so it flips.
            if (parent is RectTransform parentRect
                && parentRect.InverseTransformPoint(foodRoot.position).x
                    + FoodWidth * settings.HudScale.Value > parentRect.rect.xMax - 12f)
                foodRoot.position = powerRoot.TransformPoint(
                    new Vector3(powerRoot.rect.xMin - 24f - FoodWidth, powerRoot.rect.yMax, 0f));
            Utils.ClampUIToScreen(foodRoot);
            bars[0].Set(current.Health, current.MaxHealth);
            bars[1].Set(current.Stamina, current.MaxStamina);
            recovery.Tick(Preview);
            // The eitr bar exists in every build but is shown only when maximum eitr is positive.
            bars[2].Root.gameObject.SetActive(current.MaxEitr > 0f);
            if (current.MaxEitr > 0f) bars[2].Set(current.Eitr, current.MaxEitr);
            foreach (Bar bar in bars) bar.ShowNumbers(settings.HudNumbers.Value);
            // Zero maximum health counts as full, so no critical effects show.
            float healthRatio = current.MaxHealth > 0f
                ? current.Health / current.MaxHealth : 1f;
            // Below 25% health the sine is cut at zero and raised to the sixth power, giving sharp
            // beats about every 0.97 s (2π / 6.5). Above that threshold pulse is 0.
            float pulse = healthRatio < 0.25f
                ? Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Time.unscaledTime * 6.5f)), 6f) : 0f;
            // Vignette alpha runs from 0.12 up to 0.28 at the peak of each beat, and is 0 when
            // health is not critical.
            criticalVignette.color = Palette.WithAlpha(Palette.Health,
                healthRatio < 0.25f ? 0.12f + pulse * 0.16f : 0f);
            // The centre diamond swells by up to 8% on each beat.
            knot.localScale = Vector3.one * (1f + pulse * 0.08f);
            bool adrenaline = current.Adrenaline > 0f;
            bars[3].Root.gameObject.SetActive(adrenaline);
            // The adrenaline bar sits lower when the eitr bar is visible above it.
            bars[3].Root.anchoredPosition = new Vector2(0f, -(current.MaxEitr > 0f ? 82 : 64));
            if (adrenaline)
                bars[3].Set(current.Adrenaline,
                    Mathf.Max(current.MaxAdrenaline, current.Adrenaline));
            ItemDrop.ItemData weapon = Preview ? null : Player.m_localPlayer.GetCurrentWeapon();
            // Preview shows fixed sample text. Live mode shows the localized name of the current
            // weapon, or nothing when none is returned.
            weaponName.text = Preview ? "Bronze axe"
                : weapon != null ? Localization.instance.Localize(weapon.m_shared.m_name) : "";
            // Runs after all vitals labels have their text for this pass, so the outlines match
            // the final strings.
            foreach (TextOutline outline in vitalsTextOutlines)
                outline.Sync();
            RectTransform rootRect = (RectTransform)root.transform;
            // Height grows from 76 to 94 only when both the eitr and adrenaline rows are shown.
            // Vitals placement is applied after this size change.
            rootRect.sizeDelta = new Vector2(VitalsWidth,
                adrenaline && current.MaxEitr > 0f ? 94 : 76);
            settings.Vitals.Apply(rootRect);
            // The emblem is null when power display was off at build time.
            emblem?.Set(current.Power);
            // There are three slots. Slots past the snapshot's food count get null and show as
            // empty dashed rings.
            for (int i = 0; i < slots.Length; i++)
                slots[i].Set(settings.HudFood.Value, i < current.Foods.Count ? (HudFood?)current.Foods[i] : null);
        }

        /// <summary>
        /// Widget teardown comes first. The shared icon set and the preview canvas are released
        /// last because they outlive rebuilds.
        /// </summary>
        public void Dispose()
        {
            DestroyRoot();
            // The Hud.LateUpdate postfix that would put the game's parts back goes with the
            // plug-in, so they are restored here.
            VanillaHudPatch.Restore();
            // Detaches the exhaustion hook set in the constructor.
            StaminaFeedbackPatch.Exhausted = null;
            icons.Dispose();
            if (previewCanvas) UnityEngine.Object.Destroy(previewCanvas);
        }

        /// <summary>
        /// Reverses everything Build creates and leaves fields null or empty, which makes Tick's
        /// "no root" test trigger the next rebuild. It does not touch the preview canvas or the
        /// icon set.
        /// </summary>
        private void DestroyRoot()
        {
            recovery?.Dispose();
            recovery = null;
            if (root && ShownVitals == root.transform) ShownVitals = null;
            if (root) UnityEngine.Object.Destroy(root);
            vitalsTextOutlines.Clear();
            root = null;
            if (criticalVignette) UnityEngine.Object.Destroy(criticalVignette.gameObject);
            criticalVignette = null;
            // An empty array makes the stamina exhaustion callback a no-op until the next Build.
            bars = Array.Empty<Bar>();
            emblem = null;
            if (powerRoot) UnityEngine.Object.Destroy(powerRoot.gameObject);
            powerRoot = null;
            if (foodRoot) UnityEngine.Object.Destroy(foodRoot.gameObject);
            foodRoot = null;
            character?.Dispose();
            character = null;
            strip?.Dispose();
            strip = null;
            debuffs?.Dispose();
            debuffs = null;
            positiveStatuses.Clear();
            harmfulStatuses.Clear();
            keys?.Dispose();
            keys = null;
        }

        /// <summary>
        /// Creates the preview canvas once and reuses it. It persists across scene loads until
        /// Dispose destroys it.
        /// </summary>
        private Transform PreviewParent()
        {
            if (previewCanvas) return previewCanvas.transform;
            // Layer 5 is Unity's built-in UI layer.
            previewCanvas = new GameObject("Ironbound HUD Preview", typeof(RectTransform)) { layer = 5 };
            UnityEngine.Object.DontDestroyOnLoad(previewCanvas);
            Canvas canvas = previewCanvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with lower orders.
            canvas.sortingOrder = 31000;
            CanvasScaler scaler = previewCanvas.AddComponent<CanvasScaler>();
            // Scales by screen height only, against a 1080-high reference: a 1440-high screen
            // gives a factor of about 1.33.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;
            return previewCanvas.transform;
        }

        /// <summary>
        /// Always starts from DestroyRoot, so a rebuild never leaves duplicate widgets under the
        /// parent.
        /// </summary>
        private void Build(Transform parent)
        {
            DestroyRoot();
            criticalVignette = Ugui.Stretch(Ugui.Image(parent, "Critical health vignette",
                theme.HudVignette, Color.clear, false));
            // First sibling, so the vignette draws behind everything else under the same parent.
            criticalVignette.transform.SetAsFirstSibling();
            RectTransform rootRect = Ugui.Node(parent, "Ironbound HUD");
            // This starting size is replaced in Tick by VitalsWidth and the 76 or 94 height.
            rootRect.sizeDelta = new Vector2(420, 200);
            settings.Vitals.Apply(rootRect);
            root = rootRect.gameObject;
            strip = new StatusStrip(theme, parent);
            debuffs = new StatusStrip(theme, parent, true, true);
            keys = new KeyHintsPanel(theme, icons, parent);
            character = new CharacterHud(settings, theme, parent);
            powerRoot = Ugui.Node(parent, "Ironbound Power");
            powerRoot.sizeDelta = new Vector2(310, 96);
            // The emblem is built only when the power setting is on. Tick compares its presence
            // against that setting to decide on rebuilds.
            emblem = settings.HudPower.Value
                ? new PowerEmblem(theme, icons, powerRoot, new Rect(0, 0, 310, 96)) : null;
            foodRoot = Ugui.Node(parent, "Ironbound Active Food");
            foodRoot.anchorMin = foodRoot.anchorMax = foodRoot.pivot = new Vector2(0f, 1f);
            foodRoot.sizeDelta = new Vector2(FoodWidth, 92);
            OutlineVitalsText(Ugui.At(Ugui.Text(foodRoot, "Food label", "FOOD", theme.Strong, 11,
                Palette.Bone, TextAlignmentOptions.MidlineLeft, 3f), 0, 0, FoodWidth, 18));
            // Slots start at x 0, 60 and 120 and are each 46 wide, so the last one ends at 166,
            // the food panel's width.
            slots = new FoodSlot[3];
            for (int i = 0; i < slots.Length; i++)
                slots[i] = new FoodSlot(theme, foodRoot, new Rect(i * FoodStep, 24, 46, 64));
            weaponName = Ugui.At(Ugui.Text(rootRect, "Equipped weapon", "", theme.Heading, 16.5f,
                Palette.Bone, TextAlignmentOptions.Center), 0, -2, VitalsWidth, 28);
            weaponName.overflowMode = TextOverflowModes.Overflow;
            OutlineVitalsText(weaponName);
            // Health spans 0–232 and stamina 281–513. The 49-unit gap holds the diamond at 256.5,
            // the centre of the 513-wide block. Eitr and adrenaline share kind 2 and span the full
            // width.
            bars = new[]
            {
                new Bar(theme, rootRect, "Health", new Rect(0, 48, 232, 9), Palette.Health, 0, OutlineVitalsText),
                new Bar(theme, rootRect, "Stamina", new Rect(281, 48, 232, 9), Palette.Stamina, 1, OutlineVitalsText),
                new Bar(theme, rootRect, "Eitr", new Rect(0, 66, VitalsWidth, 6),
                    Palette.Hex(0x9A7BEA, 1), 2, OutlineVitalsText),
                new Bar(theme, rootRect, "Adrenaline", new Rect(0, 84, VitalsWidth, 6),
                    Palette.Ember, 2, OutlineVitalsText)
            };
            recovery = new VitalsRecoveryHud(theme, rootRect, VitalsWidth);
            knot = Ugui.At(Ugui.Node(rootRect, "Vitals diamond"), 256.5f, 42, 0, 0);
            Ugui.At(Ugui.Image(knot, "Rim", theme.Diamond, Palette.Gold), -16, -16, 32, 32);
            Ugui.At(Ugui.Image(knot, "Core", theme.Diamond, Palette.Ink), -14, -14, 28, 28);
            Ugui.At(Ugui.Image(knot, "Gem", theme.Diamond, Palette.GoldBright), -5, -5, 10, 10);
        }

        /// <summary>
        /// Collects every vitals label so Tick can resync their outlines after text changes. The
        /// list is cleared in DestroyRoot.
        /// </summary>
        private void OutlineVitalsText(TextMeshProUGUI label)
            => vitalsTextOutlines.Add(new TextOutline(label));

        /// <summary>
        /// One resource bar. Kind 0 puts its value on the right, kind 1 mirrors that on the left,
        /// and kind 2 is a thin row with the caption left of the track. Track layers are created
        /// back to front: glow, outline, well, recent loss, fill, exhausted hatch.
        /// </summary>
        private sealed class Bar
        {
            internal readonly RectTransform Root;
            private readonly Image lag, fill, glow, outline, hatch, well;
            private readonly Color depletedColor;
            private readonly CanvasGroup visibility;
            private readonly TextMeshProUGUI value, caption;
            private readonly string name;
            private readonly int kind;
            /// <summary>
            /// A previous value of -1 means no sample has been seen yet.
            /// </summary>
            private float lagValue, lagHold, previous = -1f, previousMax, lastChange;
            private bool exhausted;

            internal Bar(Theme theme, Transform parent, string name, Rect area,
                Color color, int kind, Action<TextMeshProUGUI> outlineText)
            {
                this.name = name;
                this.kind = kind;
                Root = Ugui.At(Ugui.Node(parent, name), area);
                // Kind 2 tracks start after room for the caption: 34 for the bar named "Eitr", 82
                // for other kind 2 bars. They end 70 short for the value. Eitr gets 513 − 34 − 70
                // = 409 wide, and adrenaline 513 − 82 − 70 = 361.
                float inset = kind == 2 ? name == "Eitr" ? 34 : 82 : 0;
                float width = kind == 2 ? area.width - inset - 70 : area.width;
                Sprite barFrame = theme.HudBar;
                Ugui.At(Ugui.Image(Root, "Dark bar border", barFrame,
                    Palette.Hex(0x29302F, 0.65f)), inset - 0.75f, -0.75f, width + 1.5f,
                    area.height + 1.5f);
                RectTransform track = Ugui.At(Ugui.Node(Root, "Track"), inset, 0, width, area.height);
                // The track's CanvasGroup alpha is what fades an idle full bar. It is set not to
                // block raycasts.
                CanvasGroup group = track.gameObject.AddComponent<CanvasGroup>();
                visibility = group;
                group.blocksRaycasts = false;
                glow = Ugui.Stretch(Ugui.Image(track, "Critical glow", theme.HudGlow, Color.clear), -10f, -12, -10, -12);
                outline = Ugui.Stretch(Ugui.Image(track, "Critical outline", barFrame, Color.clear), -1f, -1,-1, -1);
                // The empty part of the track is the bar colour moved 85% toward a fixed dark
                // tone, at 60% alpha.
                depletedColor = Palette.WithAlpha(
                    Color.Lerp(color, Palette.Hex(0x41483F, 1), 0.85f), 0.6f);
                well = Ugui.Stretch(Ugui.Image(track, "Well", barFrame, depletedColor));
                lag = Ugui.Stretch(Ugui.Image(track, "Recent loss", barFrame,
                    Palette.WithAlpha(Color.Lerp(color, Palette.Hex(0x7C8071, 1), 0.55f), 0.75f)));
                fill = Ugui.Stretch(Ugui.Image(track, "Fill", barFrame, color));
                hatch = Ugui.Stretch(Ugui.Image(track, "Exhausted track", theme.HudHatch, Palette.Stamina));
                hatch.enabled = false;
                caption = Ugui.Text(Root, "Caption", name.ToUpperInvariant(), theme.Strong, 10,
                    Palette.Bone, kind == 1 ? TextAlignmentOptions.BaselineLeft
                        : kind == 0 ? TextAlignmentOptions.BaselineRight : TextAlignmentOptions.MidlineLeft);
                value = Ugui.Text(Root, "Value", "", theme.Numbers, 18, Palette.Bone,
                    kind == 1 ? TextAlignmentOptions.BaselineLeft
                        : kind == 0 ? TextAlignmentOptions.BaselineRight : TextAlignmentOptions.MidlineLeft);
                if (kind == 0)
                {
                    Ugui.At(caption, 0, -4, area.width - 80f, 0);
                    Ugui.At(value, area.width - 76, -4, 76, 0);
                }
                else if (kind == 1)
                {
                    Ugui.At(value, 0, -4, 76, 0);
                    Ugui.At(caption, 80f, -4, area.width - 80f, 0);
                }
                else
                {
                    // The caption is centred vertically on the thin bar and fills the inset space
                    // less a 2-unit gap.
                    Ugui.At(caption, 0, area.height / 2f - 10, inset - 2, 20);
                    Ugui.At(value, area.width - 66, area.height / 2f - 10, 66, 20);
                    value.fontSize = 13;
                }
                value.overflowMode = caption.overflowMode = TextOverflowModes.Overflow;
                outlineText(caption);
                outlineText(value);
            }

            /// <summary>
            /// Called with fresh values on each HUD pass. Besides setting the fill, it advances the
            /// lag, exhaustion, critical pulse and idle-fade animations from the time between
            /// calls.
            /// </summary>
            internal void Set(float current, float maximum)
            {
                // A zero or negative maximum shows an empty bar rather than dividing by zero.
                float ratio = maximum > 0f ? Mathf.Clamp01(current / maximum) : 0f;
                float now = Time.unscaledTime;
                bool hadPrevious = previous >= 0f;
                // Reset anything derived from the old range the moment it changes.
                if (!hadPrevious || Mathf.Abs(current - previous) > 0.001f || maximum != previousMax)
                    lastChange = now;
                // Lag jumps to the new value on the first sample or a new maximum. A drop of more
                // than 0.001 starts a 0.6 s hold.
                if (!hadPrevious || maximum != previousMax) lagValue = ratio;
                else if (current < previous - 0.001f) lagHold = 0.6f;
                // Rises pull the lag up at once. After the hold, lag shrinks at half a bar per
                // second: a drop from 1.0 to 0.6 shows the grey piece for 0.6 s, then it drains
                // over 0.8 s.
                if (ratio >= lagValue) lagValue = ratio;
                else if ((lagHold -= Time.unscaledDeltaTime) <= 0f)
                    lagValue = Mathf.MoveTowards(lagValue, ratio, Time.unscaledDeltaTime * 0.5f);
                // Only stamina tracks exhaustion. It is set at 0.01 or less with a positive
                // maximum, and cleared once stamina rises again.
                if (kind == 1)
                {
                    if (current <= 0.01f && maximum > 0f) exhausted = true;
                    else if (hadPrevious && current > previous + 0.001f) exhausted = false;
                }
                previous = current;
                previousMax = maximum;
                // Only the health bar can be critical: below 25% with a positive maximum.
                bool critical = kind == 0 && ratio < 0.25f && maximum > 0f;
                float pulse = 0.5f + 0.5f * Mathf.Sin(now * 6.5f);
                // Critical glow alpha swings 0.2–0.4 and outline alpha 0.28–0.5 with a sine of 6.5
                // rad/s.
                glow.color = Palette.WithAlpha(Palette.Health, critical ? 0.2f + pulse * 0.2f : 0f);
                outline.color = Palette.WithAlpha(Palette.Health, critical ? 0.28f + pulse * 0.22f : 0f);
                well.color = critical ? Palette.WithAlpha(depletedColor, 0.8f) : depletedColor;
                hatch.enabled = kind == 1 && exhausted;
                // A full bar ghosts away after four still seconds and comes back when it changes.
                bool ghost = ratio >= 0.999f && now - lastChange > 4f && !critical && !exhausted;
                // The alpha moves 3 per second, so fading from 1 to 0.4 takes 0.2 s. Any change
                // resets lastChange, which brings the bar back.
                visibility.alpha = Mathf.MoveTowards(visibility.alpha, ghost ? 0.4f : 1f,
                    Time.unscaledDeltaTime * 3f);
                fill.rectTransform.anchorMax = new Vector2(ratio, 1f);
                lag.rectTransform.anchorMax = new Vector2(lagValue, 1f);
                fill.enabled = ratio > 0f;
                lag.enabled = lagValue > 0f;
                // Both numbers round up: 87.3 of 100 reads "88 / 100", with the "/ 100" part at
                // 75% size, or 85% for kind 2.
                string combined = Mathf.CeilToInt(current)
                    + (kind == 2 ? " <size=85%>/ " : " <size=75%>/ ")
                    + Mathf.CeilToInt(maximum) + "</size>";
                // Layout is redone only when the text changes. For kinds 0 and 1 the value takes
                // its measured width, and the caption gets the rest minus a 4-unit gap.
                if (value.text != combined)
                {
                    value.text = combined;
                    if (kind < 2)
                    {
                        float width = Mathf.Ceil(value.GetPreferredValues(combined).x);
                        float captionWidth = Mathf.Max(0f, Root.sizeDelta.x - width - 4f);
                        Ugui.At(value, kind == 0 ? Root.sizeDelta.x - width : 0f, -4f, width, 0f);
                        Ugui.At(caption, kind == 0 ? 0f : width + 4f, -4f, captionWidth, 0f);
                    }
                }
                // Health turns to the alert colour under 25%, and also when its maximum is zero,
                // because the ratio is then 0.
                value.color = name == "Health" && ratio < 0.25f ? Palette.Alert : Palette.Bone;
            }

            /// <summary>
            /// Called through the stamina hook. It also counts as a change, so the bar returns from
            /// its idle fade.
            /// </summary>
            internal void MarkExhausted()
            {
                exhausted = true;
                lastChange = Time.unscaledTime;
            }

            /// <summary>
            /// Hides or shows only the number. Captions of kinds 0 and 1 are reset to the default
            /// colour.
            /// </summary>
            internal void ShowNumbers(bool show)
            {
                value.enabled = show;
                if (kind < 2) caption.color = Palette.Bone;
            }
        }

        /// <summary>
        /// One food slot: a radial ring that empties as the food runs out, the item icon, and a
        /// countdown under the circle.
        /// </summary>
        private sealed class FoodSlot
        {
            private readonly GameObject root;
            private readonly TextOutline countdownOutline;
            private readonly Theme theme;
            private readonly Image silhouette;
            private readonly Image well;
            private readonly Image ring;
            private readonly Image progress;
            private readonly Image icon;
            private readonly TextMeshProUGUI countdown;

            internal FoodSlot(Theme theme, Transform parent, Rect r)
            {
                this.theme = theme;
                RectTransform rect = Ugui.At(Ugui.Node(parent, "Food"), r);
                root = rect.gameObject;
                root.AddComponent<CanvasGroup>().blocksRaycasts = false;
                silhouette = Ugui.At(Ugui.Image(rect, "Circle silhouette", theme.HudRing,
                    Palette.Hex(0x080C0D, 0.58f)), -1f, -1f, 48f, 48f);
                well = Ugui.At(Ugui.Image(rect, "Well", theme.Disc, Palette.HudGlass),
                    0f, 0f, 46f, 46f);
                ring = Ugui.At(Ugui.Image(rect, "Duration Track", theme.HudRing,
                    Palette.Hex(0x514C3D, 1f)), 0f, 0f, 46f, 46f);
                progress = Ugui.At(Ugui.Image(rect, "Remaining", theme.HudRing, Palette.Gold),
                    0f, 0f, 46f, 46f);
                progress.type = Image.Type.Filled;
                progress.fillMethod = Image.FillMethod.Radial360;
                progress.fillOrigin = (int)Image.Origin360.Top;
                progress.fillClockwise = true;
                icon = Ugui.At(Ugui.ItemIcon(Ugui.Image(rect, "Food item", null, Color.white)), 8f, 8f, 30f, 30f);
                countdown = Ugui.At(Ugui.Text(rect, "Countdown", "", theme.Numbers, 11, Palette.Bone,
                    TextAlignmentOptions.Center), -3f, 49, 52, 18f);
                countdown.overflowMode = TextOverflowModes.Overflow;
                countdownOutline = new TextOutline(countdown);
            }

            /// <summary>
            /// Passing false hides the whole slot. Null draws an empty slot: dashed muted ring, no
            /// silhouette, no progress, no icon, blank countdown.
            /// </summary>
            internal void Set(bool visible, HudFood? food)
            {
                root.SetActive(visible);
                if (!visible) return;
                bool filled = food.HasValue;
                ring.sprite = filled ? theme.HudRing : theme.HudDashedRing;
                ring.color = filled ? Palette.Hex(0x514C3D, 1f)
                    : Palette.WithAlpha(Palette.Muted, 0.5f);
                silhouette.enabled = filled;
                well.color = filled ? Palette.HudGlass : Palette.Hex(0x101B1E, 0.28f);
                progress.enabled = filled;
                icon.enabled = false;
                // The countdown shows only while seconds remain above zero. Its text is cleared
                // first so an empty slot keeps no old value.
                countdown.enabled = (food?.Seconds ?? 0f) > 0f;
                countdown.text = "";
                if (food == null)
                {
                    countdownOutline.Sync();
                    return;
                }
                progress.fillAmount = Mathf.Clamp01(food.Value.Remaining);
                icon.sprite = food.Value.Icon;
                icon.color = Color.white;
                // The icon shows only when the food carries a sprite.
                icon.enabled = food.Value.Icon;
                int seconds = Mathf.CeilToInt(food.Value.Seconds);
                // From 60 s up, the time shows in whole minutes rounded up, and below that in
                // seconds: 61 s shows "2m", 59.2 s rounds to 60 and shows "1m", 45.1 s shows
                // "46s".
                countdown.text = seconds >= 60 ? Mathf.CeilToInt(seconds / 60f) + "m"
                    : Mathf.Max(0, seconds) + "s";
                // While the food can be eaten again, the ring's alpha pulses between 0.3 and 1.0.
                // Otherwise the ring is solid.
                progress.color = Palette.WithAlpha(Palette.Gold, food.Value.CanEat
                    ? 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 5f) : 1f);
                countdownOutline.Sync();
            }
        }

        private readonly InterfaceSettings settings;
        private readonly Theme theme;
        /// <summary>
        /// Filled during Build through OutlineVitalsText and synced at the end of each Tick.
        /// </summary>
        private readonly List<Ironbound.UI.TextOutline> vitalsTextOutlines = new List<Ironbound.UI.TextOutline>();
        private GameObject root, previewCanvas;
        private Bar[] bars = Array.Empty<Bar>();
        private StatusStrip strip, debuffs;
        /// <summary>
        /// Per-pass buffers for splitting snapshot statuses between the two strips.
        /// </summary>
        private readonly List<HudStatus> positiveStatuses = new List<HudStatus>();
        private readonly List<HudStatus> harmfulStatuses = new List<HudStatus>();
        private CharacterHud character;
        private RectTransform powerRoot, foodRoot, knot;
        private KeyHintsPanel keys;
        private PowerEmblem emblem;
        private FoodSlot[] slots = Array.Empty<FoodSlot>();
        private VitalsRecoveryHud recovery;
        private TextMeshProUGUI weaponName;
        private Image criticalVignette;
        /// <summary>
        /// Handed to the snapshot factories on every Tick call.
        /// </summary>
        private readonly List<HudFood> foods = new List<HudFood>();
        private readonly List<HudStatus> statuses = new List<HudStatus>();
        /// <summary>
        /// Shared by the key hints panel and the power emblem. It survives rebuilds and is released
        /// only in Dispose.
        /// </summary>
        private readonly MonochromeIcons icons = new MonochromeIcons();

        /// <summary>
        /// VitalsWidth is two 232-wide bars plus the 49-unit gap. FoodWidth is two 60-unit steps
        /// plus one 46-wide slot.
        /// </summary>
        private const float VitalsWidth = 513f, FoodStep = 60f, FoodWidth = 166f;
    }
}
