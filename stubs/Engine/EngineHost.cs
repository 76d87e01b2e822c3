// Not an engine API: the entry point through which the host program drives the engine stand-in (frames, input, pointer events, reset).
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Drives the engine stand-in. Each Frame() is one frame of the player loop; input given
    /// between frames takes effect in the next one.
    /// </summary>
    public static class EngineHost
    {
        private static List<(Rect rect, string text)> boxes = new List<(Rect, string)>();
        private static readonly List<GameObject> hovered = new List<GameObject>();
        private static GameObject pressed;

        /// <summary>
        /// Runs one frame: time advances by 0.02 s, the fed input becomes current, Start runs
        /// before a behaviour's first update, then FixedUpdate, Update and LateUpdate on every live
        /// enabled behaviour, the canvas update (layout, willRenderCanvases, meshes), OnGUI, and
        /// finally the destruction of objects passed to Object.Destroy.
        /// </summary>
        public static void Frame()
        {
            Time.Advance();
            Input.Latch();
            // Objects that went away no longer count as under the pointer; they get no exit event.
            hovered.RemoveAll(g => !g || !g.activeInHierarchy);
            if (Input.mouseScrollDelta != Vector2.zero && hovered.Count > 0 && hovered[0])
            {
                var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition, scrollDelta = Input.mouseScrollDelta };
                ExecuteEvents.ExecuteHierarchy<IScrollHandler>(hovered[0], h => h.OnScroll(data));
            }
            TMP_InputField.TakeInput();
            Lifecycle.StartPending();
            Lifecycle.Broadcast("FixedUpdate");
            Lifecycle.Broadcast("Update");
            Lifecycle.StartPending();
            Lifecycle.Broadcast("LateUpdate");
            Canvas.Update();
            GUI.drawing.Clear();
            Lifecycle.Broadcast("OnGUI");
            boxes = GUI.drawing.ToList();
            Registry.DestroyPending();
            Lifecycle.Compact();
        }

        /// <summary>
        /// Destroys every object at once (OnDisable and OnDestroy run) and clears the engine's
        /// static state, so a new session starts in a fresh engine.
        /// </summary>
        public static void Reset()
        {
            Registry.Clear();
            Lifecycle.Clear();
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            PlayerPrefs.values.Clear();
            SceneManager.Reset();
            EventSystem.Reset();
            Canvas.Reset();
            Graphic.Reset();
            ScrollRect.all.Clear();
            CanvasScaler.all.Clear();
            TMP_InputField.typing = null;
            GUI.drawing.Clear();
            boxes.Clear();
            AudioSource.played.Clear();
            hovered.Clear();
            pressed = null;
            Random.Reset();
            Physics.ground = 0f;
            Headless = false;
        }

        /// <summary>Holds or releases a key (or mouse button, KeyCode.Mouse0..) from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held) Input.next.Add(key);
            else Input.next.Remove(key);
        }

        /// <summary>
        /// Types text in the next frame: it becomes Input.inputString, each character's key is
        /// down for that frame, and it goes into the focused TMP_InputField ('\b' deletes, '\n'
        /// submits a single-line field).
        /// </summary>
        public static void Type(string text) => Input.nextTyped += text;

        /// <summary>Mouse movement for the next frame: GetAxis("Mouse X") and GetAxis("Mouse Y").</summary>
        public static void MouseDelta(Vector2 delta)
        {
            Input.nextAxes["Mouse X"] = delta.x;
            Input.nextAxes["Mouse Y"] = delta.y;
        }

        /// <summary>Wheel notches for the next frame: mouseScrollDelta, and a scroll event on the hovered object.</summary>
        public static void Scroll(float notches) => Input.nextScroll += new Vector2(0f, notches);

        /// <summary>The right stick, held until changed: GetAxis("JoyAxis 4") and GetAxis("JoyAxis 5").</summary>
        public static void Stick(Vector2 value)
        {
            Input.nextAxes["JoyAxis 4"] = value.x;
            Input.nextAxes["JoyAxis 5"] = value.y;
        }

        /// <summary>A headless server has no graphics device (SystemInfo.graphicsDeviceType is Null); Reset makes a client again.</summary>
        public static bool Headless
        {
            get => SystemInfo.graphicsDeviceType == Rendering.GraphicsDeviceType.Null;
            set => SystemInfo.graphicsDeviceType = value ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Direct3D11;
        }

        /// <summary>What GUI.Box drew in the last frame: the rectangle (top-left origin) and the text.</summary>
        public static IReadOnlyList<(Rect rect, string text)> GuiBoxes => boxes;

        /// <summary>The height of the ground plane physics answers with (the world's flat terrain).</summary>
        public static float Ground
        {
            get => Physics.ground;
            set => Physics.ground = value;
        }

        /// <summary>The names of the clips AudioSources played since the last reset.</summary>
        public static IReadOnlyList<string> Sounds => AudioSource.played;

        /// <summary>The object the pointer is over, or null.</summary>
        public static GameObject Hovered => hovered.Count > 0 && hovered[0] ? hovered[0] : null;

        /// <summary>
        /// Sends a pointer action to target, as the event system does for the mouse: "enter" moves
        /// the pointer onto it (exit and enter go to the objects left and entered, up the parents),
        /// "exit" moves it off everything, "down" and "up" press and release, "click" moves onto it
        /// and presses there, runs a frame with the mouse button held, and releases there (the
        /// button is up from the next frame on), "select" and "deselect" move the selection. Pointer
        /// events reach the first object at or above target with a handler. Nothing is sent without
        /// an EventSystem, or to a target that is inactive, not under a canvas with a
        /// GraphicRaycaster, under a CanvasGroup that blocks no raycasts, or refused by an
        /// ICanvasRaycastFilter at its centre. Returns the object that handled the action, or null.
        /// </summary>
        public static GameObject Pointer(GameObject target, string action, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var system = EventSystem.current;
            if (system == null) return null;
            switch (action)
            {
                case "select":
                    if (!target || !target.activeInHierarchy) return null;
                    system.SetSelectedGameObject(target);
                    return target;
                case "deselect":
                    var was = system.currentSelectedGameObject;
                    system.SetSelectedGameObject(null);
                    return was;
                case "exit":
                    var left = Hovered;
                    Hover(null, new PointerEventData(system) { position = Input.mousePosition, button = button });
                    return left;
                case "up":
                    return Release(target, button, system, false);
            }
            if (!Hittable(target, out var point)) return null;
            Input.mousePosition = point;
            var data = new PointerEventData(system) { position = point, button = button };
            switch (action)
            {
                case "enter":
                    Hover(target, data);
                    return target;
                case "down":
                    return Press(target, data, system);
                case "click":
                    if (Hovered != target) Hover(target, data);
                    var mouse = KeyCode.Mouse0 + (int)button;
                    SetKey(mouse, true);
                    Press(target, data, system);
                    Frame();
                    SetKey(mouse, false);
                    return Release(target, button, system, true);
                default:
                    throw new ArgumentException("Unknown pointer action: " + action, nameof(action));
            }
        }

        private static GameObject Press(GameObject target, PointerEventData data, EventSystem system)
        {
            // Pressing where nothing takes the selection clears it, as the input module does.
            if (ExecuteEvents.GetEventHandler<ISelectHandler>(target) != system.currentSelectedGameObject) system.SetSelectedGameObject(null, data);
            pressed = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data))
                ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            return pressed;
        }

        private static GameObject Release(GameObject target, PointerEventData.InputButton button, EventSystem system, bool click)
        {
            var press = pressed;
            pressed = null;
            if (!press) return null;
            var data = new PointerEventData(system) { position = Input.mousePosition, button = button };
            ExecuteEvents.Execute<IPointerUpHandler>(press, h => h.OnPointerUp(data));
            if (!click) return press;
            var clickHandler = target ? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target) : null;
            if (clickHandler == null || clickHandler != press) return null;
            ExecuteEvents.Execute<IPointerClickHandler>(press, h => h.OnPointerClick(data));
            return press;
        }

        /// <summary>Moves the hover: exit goes to the objects left, enter to the objects entered, leaf first.</summary>
        private static void Hover(GameObject target, PointerEventData data)
        {
            var next = new List<GameObject>();
            for (var t = target ? target.transform : null; t != null; t = t.parent) next.Add(t.gameObject);
            foreach (var old in hovered.ToArray())
            {
                if (old && !next.Contains(old)) ExecuteEvents.Execute<IPointerExitHandler>(old, h => h.OnPointerExit(data));
            }
            foreach (var entered in next)
            {
                if (!hovered.Contains(entered)) ExecuteEvents.Execute<IPointerEnterHandler>(entered, h => h.OnPointerEnter(data));
            }
            hovered.Clear();
            hovered.AddRange(next);
        }

        /// <summary>Whether a pointer at the target's centre reaches it; point is that centre on the screen.</summary>
        private static bool Hittable(GameObject target, out Vector2 point)
        {
            point = Vector2.zero;
            if (!target || !target.activeInHierarchy || !(target.transform is RectTransform rect)) return false;
            point = rect.TransformPoint(rect.rect.center);
            var canvas = target.transform.GetComponentInParentAny<Canvas>();
            if (canvas == null || !canvas.isActiveAndEnabled) return false;
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            if (raycaster == null || !raycaster.isActiveAndEnabled) return false;
            return CanvasGroup.Allows(target, false) && Graphic.Accepts(target, point);
        }
    }
}
