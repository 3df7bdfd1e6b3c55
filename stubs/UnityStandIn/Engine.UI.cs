// Stand-in for the player's hand and eyes on the UI: the host's pointer controls and the screen listing that replaces the renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityStandIn
{
    public static partial class Engine
    {
        static partial void ResetUI()
        {
            EventSystem.systems.Clear();
            UiEvents.Reset();
            Graphic.ResetAll();
        }

        /// <summary>
        /// Clicks the object as the mouse would: the pointer moves onto it (exit/enter events), then
        /// pointer down goes to the first handler from the object up its parents, pointer up to that
        /// same object, and the click to the first click handler up the parents when it is the
        /// same one that was pressed. A press on something that is not the selected object clears
        /// the EventSystem's selection first. Works without an EventSystem (no selection then).
        /// The position is the centre of the object's rect on screen, or the mouse position.
        /// Returns true when a click handler received the click.
        /// </summary>
        public static bool Click(GameObject target) => Click(target, PointerPositionOf(target));

        public static bool Click(GameObject target, Vector2 screenPosition)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            PointerEventData data = UiEvents.NewPointerEvent(target, screenPosition);
            UiEvents.MovePointer(target, data);

            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.pointerPressRaycast = data.pointerCurrentRaycast;
            data.clickCount = 1;

            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null)
            {
                GameObject selectHandler = UiEvents.GetEventHandler<ISelectHandler>(target);
                if (selectHandler != eventSystem.currentSelectedGameObject)
                {
                    eventSystem.SetSelectedGameObject(null, data);
                }
            }

            GameObject pressed = UiEvents.ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            if (pressed == null) pressed = UiEvents.GetEventHandler<IPointerClickHandler>(target);
            data.pointerPress = pressed;
            data.pointerClick = UiEvents.GetEventHandler<IPointerClickHandler>(target);

            UiEvents.Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
            bool clicked = false;
            GameObject clickHandler = UiEvents.GetEventHandler<IPointerClickHandler>(target);
            if (clickHandler != null && data.pointerClick == clickHandler && data.eligibleForClick)
            {
                clicked = UiEvents.Execute<IPointerClickHandler>(clickHandler, h => h.OnPointerClick(data));
            }

            data.eligibleForClick = false;
            data.pointerPress = null;
            return clicked;
        }

        /// <summary>
        /// Presses on the object, drags the pointer from one screen point to another and releases:
        /// OnBeginDrag, one OnDrag with the whole delta and OnEndDrag go to the first drag handler
        /// up the parents; the release sends pointer up and, when the same object was pressed,
        /// a click that sees dragging set (as in Unity).
        /// </summary>
        public static bool Drag(GameObject target, Vector2 from, Vector2 to)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            PointerEventData data = UiEvents.NewPointerEvent(target, from);
            UiEvents.MovePointer(target, data);
            data.eligibleForClick = true;
            data.clickCount = 1;
            data.pointerPressRaycast = data.pointerCurrentRaycast;

            GameObject pressed = UiEvents.ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            if (pressed == null) pressed = UiEvents.GetEventHandler<IPointerClickHandler>(target);
            data.pointerPress = pressed;
            data.pointerClick = UiEvents.GetEventHandler<IPointerClickHandler>(target);
            data.pointerDrag = UiEvents.GetEventHandler<IDragHandler>(target);

            bool dragged = false;
            if (data.pointerDrag != null)
            {
                UiEvents.Execute<IBeginDragHandler>(data.pointerDrag, h => h.OnBeginDrag(data));
                data.dragging = true;
                data.position = to;
                data.delta = to - from;
                dragged = UiEvents.Execute<IDragHandler>(data.pointerDrag, h => h.OnDrag(data));
                if (data.pointerPress != data.pointerDrag)
                {
                    UiEvents.Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
                    data.eligibleForClick = false;
                    data.pointerPress = null;
                }
            }

            UiEvents.Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
            GameObject clickHandler = UiEvents.GetEventHandler<IPointerClickHandler>(target);
            if (clickHandler != null && data.pointerClick == clickHandler && data.eligibleForClick)
            {
                UiEvents.Execute<IPointerClickHandler>(clickHandler, h => h.OnPointerClick(data));
            }
            if (data.pointerDrag != null && data.dragging)
            {
                UiEvents.Execute<IEndDragHandler>(data.pointerDrag, h => h.OnEndDrag(data));
            }
            data.dragging = false;
            return dragged;
        }

        /// <summary>Moves the host pointer onto the object: OnPointerExit to what it leaves, OnPointerEnter to the object and its parents.</summary>
        public static void PointerEnter(GameObject target) => PointerEnter(target, PointerPositionOf(target));

        public static void PointerEnter(GameObject target, Vector2 screenPosition)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            UiEvents.MovePointer(target, UiEvents.NewPointerEvent(target, screenPosition));
        }

        /// <summary>Moves the host pointer onto the object (entering it if needed) and sends OnPointerMove to what it is over.</summary>
        public static void PointerMove(GameObject target) => PointerMove(target, PointerPositionOf(target));

        public static void PointerMove(GameObject target, Vector2 screenPosition)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            PointerEventData data = UiEvents.NewPointerEvent(target, screenPosition);
            UiEvents.MovePointer(target, data);
            UiEvents.SendMove(data);
        }

        /// <summary>Takes the host pointer off the UI: OnPointerExit to everything it was over.</summary>
        public static void PointerExit(GameObject target)
        {
            Vector2 position = target != null ? PointerPositionOf(target) : Vector2.zero;
            UiEvents.MovePointer(null, UiEvents.NewPointerEvent(null, position));
        }

        /// <summary>
        /// Clicks the active button whose label (its first shown TMP text) reads the given text.
        /// With several, an interactable one on the top-most canvas wins. False when there is none,
        /// or it is not interactable, or a CanvasGroup lets the pointer pass through it.
        /// </summary>
        public static bool ClickButton(string label)
        {
            if (label == null) return false;
            string wanted = label.Trim();
            Canvas.DriveAll();
            var matches = FindButtons(wanted, StringComparison.Ordinal);
            if (matches.Count == 0) matches = FindButtons(wanted, StringComparison.OrdinalIgnoreCase);
            if (matches.Count == 0) return false;

            var usable = matches
                .Where(b => b.IsInteractable() && CanvasGroup.AllowsRaycasts(b.transform))
                .ToList();
            if (usable.Count == 0) return false;

            Dictionary<Transform, int> order = UiEvents.HierarchyOrder();
            Button chosen = usable[0];
            foreach (Button button in usable.Skip(1))
            {
                if (DrawsAbove(button, chosen, order)) chosen = button;
            }
            Click(chosen.gameObject);
            return true;
        }

        /// <summary>
        /// What the screen shows, one line each in hierarchy order: every active, shown TMP text
        /// (rich-text tags removed, cut to its maxVisibleCharacters, line breaks as " / "), and
        /// every active button as [label], marked "(disabled)" when it is not interactable. A
        /// button's label text is not listed again. Hidden: disabled components or canvases, and
        /// anything whose colour and CanvasGroups multiply to alpha 0.
        /// </summary>
        public static string ScreenText()
        {
            Canvas.ForceUpdateCanvases();

            var buttons = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .Where(b => b != null && b.isActiveAndEnabled && IsShown(b.transform, 1f))
                .ToList();
            var labels = new Dictionary<Button, TMP_Text>();
            foreach (Button button in buttons)
            {
                labels[button] = LabelOf(button);
            }
            var labelTexts = new HashSet<TMP_Text>(labels.Values.Where(t => t != null));

            var items = new List<Component>();
            items.AddRange(buttons);
            items.AddRange(UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                .Where(t => t != null && !labelTexts.Contains(t) && IsShownText(t)));

            var screen = new StringBuilder();
            foreach (Component item in UiEvents.InHierarchyOrder(items))
            {
                if (item is Button button)
                {
                    TMP_Text label = labels[button];
                    string name = label != null ? OneLine(label.VisibleText()) : "(" + button.gameObject.name + ")";
                    screen.Append('[').Append(name).Append(']');
                    if (!button.IsInteractable()) screen.Append(" (disabled)");
                    screen.Append('\n');
                }
                else if (item is TMP_Text text)
                {
                    screen.Append(OneLine(text.VisibleText())).Append('\n');
                }
            }
            return screen.ToString();
        }

        private static List<Button> FindButtons(string label, StringComparison comparison)
        {
            return UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .Where(b => b != null && b.isActiveAndEnabled)
                .Where(b =>
                {
                    TMP_Text text = LabelOf(b);
                    return text != null && string.Equals(OneLine(text.VisibleText()), label, comparison);
                })
                .ToList();
        }

        /// <summary>The button's first shown, non-empty TMP text among its children.</summary>
        private static TMP_Text LabelOf(Button button)
        {
            foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>())
            {
                if (IsShownText(text)) return text;
            }
            return null;
        }

        private static bool IsShownText(TMP_Text text)
        {
            return text.isActiveAndEnabled
                && OneLine(text.VisibleText()).Length > 0
                && IsShown(text.transform, text.color.a);
        }

        /// <summary>Not under a disabled canvas, and the alpha times the CanvasGroups above is above zero.</summary>
        private static bool IsShown(Transform start, float alpha)
        {
            for (Transform t = start; t != null; t = t.parent)
            {
                Canvas canvas = t.GetComponent<Canvas>();
                if (canvas != null && !canvas.enabled) return false;
            }
            return alpha * CanvasGroup.Alpha(start) > 0.001f;
        }

        private static string OneLine(string text)
        {
            var lines = text.Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0);
            return string.Join(" / ", lines);
        }

        private static bool DrawsAbove(Button a, Button b, Dictionary<Transform, int> order)
        {
            Canvas canvasA = Canvas.Find(a.transform), canvasB = Canvas.Find(b.transform);
            int orderA = canvasA != null ? canvasA.EffectiveSortingOrder : int.MinValue;
            int orderB = canvasB != null ? canvasB.EffectiveSortingOrder : int.MinValue;
            if (orderA != orderB) return orderA > orderB;
            return UiEvents.CompareHierarchy(a.transform, b.transform, order) > 0;
        }

        /// <summary>
        /// Where the pointer goes for the object: the centre of its rect (seen through the canvas
        /// camera, or the main camera, on a world space canvas), the main camera's view of a scene
        /// object, else the mouse position.
        /// </summary>
        private static Vector2 PointerPositionOf(GameObject target)
        {
            if (target != null)
            {
                Camera camera = Camera.main;
                Vector3 world = target.transform.position;
                if (target.transform is RectTransform rect)
                {
                    Canvas.DriveRootOf(rect);
                    world = rect.TransformPoint(rect.rect.center);
                    if (Canvas.IsOnScreenSpaceCanvas(rect)) return new Vector2(world.x, world.y);
                    Canvas canvas = Canvas.Find(rect);
                    if (canvas != null && canvas.rootCanvas.worldCamera != null) camera = canvas.rootCanvas.worldCamera;
                }
                if (camera != null)
                {
                    Vector3 screen = camera.WorldToScreenPoint(world);
                    return new Vector2(screen.x, screen.y);
                }
            }
            return UiEvents.TryGetMousePosition(out Vector2 mouse) ? mouse : Vector2.zero;
        }
    }
}
