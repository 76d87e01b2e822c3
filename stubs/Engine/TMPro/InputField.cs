// Stand-in for TextMesh Pro's TMP_InputField: a text box that takes typed characters while focused.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// A text field. Focus comes from ActivateInputField, a click or selection, and selects the whole
    /// text (onFocusSelectAll is on by default), so what is typed first replaces it; while focused it
    /// takes the characters the host types (EngineHost.Type), Return submits a single-line field and
    /// Escape cancels the edit.
    /// </summary>
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom,
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline,
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        private string textValue = "";
        private string original = "";
        private bool focused;
        private bool allSelected;
        private TMP_Text component;
        private Graphic placeholderValue;

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; } = new SubmitEvent();
        public SelectionEvent onSelect { get; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; } = new SelectionEvent();

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get => component; set { component = value; Show(); } }
        public Graphic placeholder { get => placeholderValue; set { placeholderValue = value; Show(); } }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; } = LineType.SingleLine;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(0.196f, 0.196f, 0.196f, 1f);
        public Color selectionColor { get; set; } = new Color(0.659f, 0.808f, 1f, 0.753f);

        /// <summary>Whether the last edit ended with Escape.</summary>
        public bool wasCanceled { get; private set; }

        public bool isFocused => focused && isActiveAndEnabled;

        /// <summary>Setting a different text raises onValueChanged.</summary>
        public string text
        {
            get => textValue;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string input, bool notify)
        {
            input ??= "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (textValue == input) return;
            textValue = input;
            Show();
            if (notify) onValueChanged.Invoke(textValue);
        }

        /// <summary>Puts the text in the text component and shows the placeholder only while it is empty.</summary>
        private void Show()
        {
            if (component != null) component.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', textValue.Length) : textValue;
            if (placeholderValue != null) placeholderValue.enabled = textValue.Length == 0;
        }

        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || focused) return;
            if (typing != null && typing != this) typing.DeactivateInputField();
            focused = true;
            allSelected = true;
            wasCanceled = false;
            original = textValue;
            typing = this;
        }

        /// <summary>Ends the edit: onEndEdit gets the text (the original one again after Escape).</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!focused) return;
            focused = false;
            if (typing == this) typing = null;
            if (wasCanceled) SetText(original, true);
            onEndEdit.Invoke(textValue);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(textValue);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(textValue);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable()) ActivateInputField();
        }

        internal override void OnEngineDisable()
        {
            DeactivateInputField();
            base.OnEngineDisable();
        }

        /// <summary>The field that has focus, which typed characters go to.</summary>
        internal static TMP_InputField typing;

        /// <summary>Feeds this frame's typing to the focused field.</summary>
        internal static void TakeInput()
        {
            var field = typing;
            if (field == null || !field.isFocused) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                field.wasCanceled = true;
                field.DeactivateInputField();
                return;
            }
            foreach (var c in Input.inputString)
            {
                if (!field.isFocused) return;
                if (c == '\n' || c == '\r')
                {
                    if (field.lineType == LineType.MultiLineNewline)
                    {
                        field.Append('\n');
                        continue;
                    }
                    field.onSubmit.Invoke(field.textValue);
                    field.DeactivateInputField();
                    return;
                }
                if (c == '\b')
                {
                    if (field.textValue.Length > 0) field.SetText(field.allSelected ? "" : field.textValue.Substring(0, field.textValue.Length - 1), true);
                    field.allSelected = false;
                    continue;
                }
                field.Append(c);
            }
        }

        /// <summary>Adds the character at the end, or in place of the selected text.</summary>
        private void Append(char c)
        {
            string kept = allSelected ? "" : textValue;
            if (characterLimit > 0 && kept.Length >= characterLimit || !Valid(c, kept)) return;
            allSelected = false;
            SetText(kept + c, true);
        }

        /// <summary>Whether the content type lets the character in after the text before it.</summary>
        private bool Valid(char c, string before)
        {
            switch (contentType)
            {
                case ContentType.IntegerNumber:
                    return char.IsDigit(c) || c == '-' && before.Length == 0;
                case ContentType.DecimalNumber:
                    return char.IsDigit(c) || c == '-' && before.Length == 0 || (c == '.' || c == ',') && before.IndexOfAny(new[] { '.', ',' }) < 0;
                case ContentType.Pin:
                    return char.IsDigit(c);
                case ContentType.Alphanumeric:
                    return char.IsLetterOrDigit(c);
                default:
                    return !char.IsControl(c);
            }
        }
    }
}
