/*
 * Lets the player destroy the item being dragged by releasing it over a Delete button.
 * DeleteTarget sits on that button and runs the supplied action on a left-button release over it,
 * provided the press began elsewhere. Press checks the dragged item, then either deletes it at
 * once or builds a confirmation card by cloning the button into Delete and Cancel choices. At most
 * one card is held in card; Reset destroys it, and ConfirmCard closes it on Escape or on a click
 * outside it.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Ironbound.UI;
using ISlots = Ironbound.Features.Equipment.SlotActions;

namespace Ironbound.Features.QualityOfLife;

/// <summary>Carried-item destruction and its two-step confirmation.</summary>
internal static class ItemTrash
{
    private const float CardWidth = 210f;
    private const float CardHeight = 70f;
    private const float CardGap = 6f;
    private const float CardPad = 8f;

    /// <summary>
    /// Accessor for the GUI's private drag amount; Held clamps it to the stack size.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount = AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
    private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDragItem = AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));
    /// <summary>
    /// Shared buffer for GetWorldCorners, which fills four corners in order: bottom-left, top-left,
    /// top-right and bottom-right.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private static RectTransform card;

    internal static void Attach(Button button, Action press) => button.gameObject.AddComponent<DeleteTarget>().Press = press;

    internal static void Reset()
    {
        if (card)
        {
            UnityEngine.Object.Destroy(card.gameObject);
        }

        card = null;
    }

    /// <summary>Hold the carried item over Delete, then release. Without confirmation the button destroys it at once.</summary>
    internal static void Press(InventoryGui gui, Button anchor, bool confirm, Action<string> report)
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = ISlots.DragItem(gui);
        Inventory from = ISlots.DragInventory(gui);
        // While a confirmation card is open, further presses are ignored.
        if (card)
        {
            return;
        }

        if (!player || item == null || from == null)
        {
            report("Pick up an item, then press Delete");
            return;
        }

        // If the carried item is no longer in its source inventory, the drag is cleared and
        // nothing is reported.
        if (!from.ContainsItem(item))
        {
            SetupDragItem(gui, null, null, 1);
            return;
        }

        if (item.m_shared.m_questItem)
        {
            report("Quest items cannot be deleted");
            return;
        }

        int amount = Held(gui, item);
        if (!confirm)
        {
            report(Delete(gui, player, item, from, amount));
            return;
        }

        // The confirm action captures the item, inventory and amount as they were when asked. It
        // uses the current GUI and player at click time, and Delete checks again that the item
        // still exists.
        card = Card(anchor, "Destroy " + Label(item, amount) + "?", () => { Reset(); if (InventoryGui.instance && Player.m_localPlayer) report(Delete(InventoryGui.instance, Player.m_localPlayer, item, from, amount)); });
    }

    private static string Delete(InventoryGui gui, Player player, ItemDrop.ItemData item, Inventory from, int amount)
    {
        if (!from.ContainsItem(item))
        {
            return "The item is gone";
        }
        // The stack may have shrunk while the card was open, so the amount is capped. If 10 were
        // requested and the stack is now 4, 4 are removed.
        amount = Mathf.Min(amount, item.m_stack);
        string destroyed = Label(item, amount);
        // Equipment is only released once the whole stack is gone.
        if (from == player.GetInventory() && amount >= item.m_stack)
        {
            player.RemoveEquipAction(item);
            player.UnequipItem(item, false);
        }

        // This is read before the removal, because the drag must be cleared only if this item was
        // the one being carried.
        bool held = ISlots.DragItem(gui) == item;
        from.RemoveItem(item, amount);
        if (held)
        {
            SetupDragItem(gui, null, null, 1);
        }
        return "Deleted " + destroyed;
    }

    /// <summary>Clones the Delete button into Delete and Cancel choices placed above or below it.</summary>
    private static RectTransform Card(Button anchor, string question, Action yes)
    {
        Transform parent = anchor.transform.parent;
        Image style = (Image)anchor.targetGraphic;
        // The panel reuses the Delete button's sprite and image type, so it matches the button's
        // frame.
        Image panel = Ugui.Image(parent, "Ironbound Delete Confirm", style.sprite, Palette.Hex(0x111716, 0.97f), true);
        panel.type = style.type;
        panel.pixelsPerUnitMultiplier = style.pixelsPerUnitMultiplier;
        RectTransform rect = panel.rectTransform;
        rect.sizeDelta = new Vector2(CardWidth, CardHeight);

        Transform outline = anchor.transform.Find("Outline");
        if (outline)
        {
            Ugui.Stretch<RectTransform>(UnityEngine.Object.Instantiate(outline.gameObject, rect).GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
        }

        TMP_Text prompt = UnityEngine.Object.Instantiate(anchor.GetComponentInChildren<TMP_Text>(true).gameObject, rect).GetComponent<TMP_Text>();
        prompt.name = "Question";
        prompt.text = question;
        prompt.fontSize = 13f;
        prompt.alignment = TextAlignmentOptions.Center;
        prompt.overflowMode = TextOverflowModes.Ellipsis;
        Ugui.Stretch(prompt, CardPad, CardPad, CardPad, CardHeight - 35f);

        // There is padding on both sides and between the two buttons. Each button is (210 - 24) /
        // 2 = 93 wide, and Cancel starts at 8 + 8 + 93 = 109.
        float buttonWidth = (CardWidth - (3f * CardPad)) / 2f;
        float buttonHeight = 25f;
        Choice(anchor, rect, "Delete", CardPad, buttonWidth, buttonHeight, yes);
        Choice(anchor, rect, "Cancel", (2f * CardPad) + buttonWidth, buttonWidth, buttonHeight, Reset);

        RectTransform owner = anchor.GetComponent<RectTransform>();
        RectTransform room = (RectTransform)parent;
        owner.GetWorldCorners(Corners);
        Vector3 bottomRight = parent.InverseTransformPoint(Corners[3]);
        Vector3 topRight = parent.InverseTransformPoint(Corners[2]);
        // The card opens upward when the button's vertical middle lies below the parent's center,
        // and downward otherwise, so it always grows toward the center.
        bool upward = ((bottomRight.y + topRight.y) / 2f) < room.rect.center.y;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        // A pivot x of 1 lines up the card's right edge with the button's right edge, CardGap
        // above or below it.
        rect.pivot = new Vector2(1f, upward ? 0f : 1f);
        rect.localPosition = upward ? topRight + new Vector3(0f, CardGap, 0f) : bottomRight - new Vector3(0f, CardGap, 0f);
        // Making the card the last sibling draws it above the other children of the parent.
        rect.SetAsLastSibling();
        rect.gameObject.AddComponent<ConfirmCard>();
        return rect;
    }

    private static void Choice(Button anchor, RectTransform card, string label, float x, float width, float height, Action click)
    {
        GameObject clone = UnityEngine.Object.Instantiate(anchor.gameObject, card);
        clone.name = label;
        // The clone copies the DeleteTarget, which is removed at once so a choice is not a drop
        // target itself. onClick is then replaced, which drops the listeners copied from the
        // original button.
        UnityEngine.Object.DestroyImmediate(clone.GetComponent<DeleteTarget>());
        Button button = clone.GetComponent<Button>();
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => click());
        clone.GetComponentInChildren<TMP_Text>(true).text = label;
        clone.SetActive(true);
        Ugui.At<RectTransform>(clone.GetComponent<RectTransform>(), x, 35f, width, height);
    }

    private static string Label(ItemDrop.ItemData item, int amount)
    {
        string name = Localization.instance.Localize(item.m_shared.m_name);
        // An amount of 1 gives just the localized name; an amount of 3 gives "3 " followed by the
        // name.
        return amount <= 1 ? name : amount + " " + name;
    }

    /// <summary>
    /// Clamped to the range 1 to the stack size; a stack of 0 still gives 1.
    /// </summary>
    private static int Held(InventoryGui gui, ItemDrop.ItemData item) => Mathf.Clamp(DragAmount(gui), 1, Math.Max(1, item.m_stack));

    /// <summary>Turns the Delete button into a local press-and-release target while an item is carried.</summary>
    private sealed class DeleteTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
    {
        internal Action Press;
        private bool over;
        private bool pressedHere;

        public void OnPointerEnter(PointerEventData eventData) => over = true;
        public void OnPointerExit(PointerEventData eventData) => over = false;
        /// <summary>
        /// This records whether a left-button press started on the button itself.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) => pressedHere = eventData.button == PointerEventData.InputButton.Left;

        private void Update()
        {
            if (!ZInput.GetMouseButtonUp(0))
            {
                return;
            }

            // Only a release over the button from a press that began somewhere else counts, which
            // is dropping a dragged item onto it. A click that starts and ends on the button does
            // not count.
            bool release = over && !pressedHere;
            pressedHere = false;
            if (release && Press != null && InventoryGui.instance && ISlots.DragItem(InventoryGui.instance) != null)
            {
                Press();
            }
        }

        /// <summary>
        /// Hiding a target that has an action closes any open card. The Choice clones lose their
        /// DeleteTarget, so they never reach this.
        /// </summary>
        private void OnDisable()
        {
            over = pressedHere = false;
            if (Press != null)
            {
                Reset();
            }
        }
    }

    /// <summary>A press outside the card or Escape returns to the plain Delete button.</summary>
    private sealed class ConfirmCard : MonoBehaviour
    {
        private int opened;

        /// <summary>
        /// The frame the card appeared in is skipped, so the mouse press that opened it cannot
        /// close it.
        /// </summary>
        private void Start() => opened = Time.frameCount;

        private void Update()
        {
            if (Time.frameCount <= opened)
            {
                return;
            }

            bool press = ZInput.GetMouseButtonDown(0) || ZInput.GetMouseButtonDown(1);
            if (ZInput.GetKeyDown(KeyCode.Escape, false) || (press && !Inside()))
            {
                Reset();
            }
        }

        private bool Inside()
        {
            Canvas canvas = GetComponentInParent<Canvas>().rootCanvas;
            // Screen-space overlay canvases need a null camera for the hit test, while other
            // render modes use the canvas camera.
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            return RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, ZInput.pointerPosition, camera);
        }
    }
}
