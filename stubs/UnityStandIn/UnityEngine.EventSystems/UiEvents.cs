// Stand-in for what ExecuteEvents and the UI input module do in Unity (Unity UI package): handler dispatch, the host pointer's hover state and UI raycasts.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Internal machinery behind EventSystem and the host controls in Engine.UI.cs. Handlers are the
    /// components of one object that implement the interface and are active and enabled; an
    /// exception in a handler is logged and the dispatch goes on, as ExecuteEvents does.
    /// </summary>
    internal static class UiEvents
    {
        private static GameObject pointerEnter;
        private static readonly List<GameObject> hovered = new List<GameObject>();
        private static bool hoverHasMouse;
        private static Vector2 hoverMouse;

        /// <summary>
        /// The object the host put the pointer on, while the mouse has not moved since; null
        /// after PointerExit or once the mouse position changed.
        /// </summary>
        internal static GameObject HoveredObject
        {
            get
            {
                if (pointerEnter == null) return null;
                bool hasMouse = TryGetMousePosition(out Vector2 mouse);
                if (hasMouse != hoverHasMouse || (hasMouse && mouse != hoverMouse)) return null;
                return pointerEnter;
            }
        }

        internal static void Reset()
        {
            pointerEnter = null;
            hovered.Clear();
            hoverHasMouse = false;
            hoverMouse = Vector2.zero;
        }

        internal static bool TryGetMousePosition(out Vector2 position)
        {
            position = Vector2.zero;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null) return false;
            position = mouse.position.ReadValue();
            return true;
        }

        /// <summary>Runs the call on every valid handler of T on the object; true if there was one.</summary>
        internal static bool Execute<T>(GameObject target, Action<T> call) where T : class, IEventSystemHandler
        {
            if (target == null) return false;
            bool handled = false;
            foreach (Component component in target.GetComponents<Component>())
            {
                if (!IsHandler<T>(component)) continue;
                handled = true;
                try
                {
                    call((T)(object)component);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handled;
        }

        /// <summary>Runs the call on the first object from target up the parents that has a handler of T.</summary>
        internal static GameObject ExecuteHierarchy<T>(GameObject target, Action<T> call) where T : class, IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(target);
            if (handler != null) Execute(handler, call);
            return handler;
        }

        /// <summary>The first object from root up the parents that has a valid handler of T.</summary>
        internal static GameObject GetEventHandler<T>(GameObject root) where T : class, IEventSystemHandler
        {
            if (root == null) return null;
            for (Transform t = root.transform; t != null; t = t.parent)
            {
                foreach (Component component in t.GetComponents<Component>())
                {
                    if (IsHandler<T>(component)) return t.gameObject;
                }
            }
            return null;
        }

        private static bool IsHandler<T>(Component component) where T : class
        {
            if (!(component is T)) return false;
            return !(component is Behaviour behaviour) || behaviour.isActiveAndEnabled;
        }

        /// <summary>A pointer event at the position, with the target as what the raycast found.</summary>
        internal static PointerEventData NewPointerEvent(GameObject target, Vector2 position)
        {
            var data = new PointerEventData(EventSystem.current)
            {
                position = position,
                button = PointerEventData.InputButton.Left,
            };
            data.pointerCurrentRaycast = new RaycastResult
            {
                gameObject = target,
                module = RaycasterFor(target),
                screenPosition = position
            };
            return data;
        }

        /// <summary>
        /// Moves the host pointer onto the target: exit to the objects it leaves, enter to the
        /// objects it reaches, up to their common parent (as Unity's input module does).
        /// </summary>
        internal static void MovePointer(GameObject target, PointerEventData data)
        {
            hoverHasMouse = TryGetMousePosition(out hoverMouse);
            data.pointerEnter = pointerEnter;

            if (target == null || pointerEnter == null)
            {
                foreach (GameObject left in hovered.ToArray())
                {
                    Execute<IPointerExitHandler>(left, h => h.OnPointerExit(data));
                }
                hovered.Clear();
                if (target == null)
                {
                    pointerEnter = null;
                    data.pointerEnter = null;
                    return;
                }
            }

            if (pointerEnter == target) return;

            GameObject commonRoot = FindCommonRoot(pointerEnter, target);
            if (pointerEnter != null)
            {
                for (Transform t = pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot != null && commonRoot.transform == t) break;
                    GameObject left = t.gameObject;
                    Execute<IPointerExitHandler>(left, h => h.OnPointerExit(data));
                    hovered.Remove(left);
                }
            }

            pointerEnter = target;
            data.pointerEnter = target;
            for (Transform t = target.transform; t != null && t.gameObject != commonRoot; t = t.parent)
            {
                GameObject reached = t.gameObject;
                Execute<IPointerEnterHandler>(reached, h => h.OnPointerEnter(data));
                hovered.Add(reached);
            }
        }

        /// <summary>Sends OnPointerMove to every object the pointer is over.</summary>
        internal static void SendMove(PointerEventData data)
        {
            data.hovered.Clear();
            data.hovered.AddRange(hovered);
            foreach (GameObject over in hovered.ToArray())
            {
                Execute<IPointerMoveHandler>(over, h => h.OnPointerMove(data));
            }
        }

        private static GameObject FindCommonRoot(GameObject a, GameObject b)
        {
            if (a == null || b == null) return null;
            for (Transform ta = a.transform; ta != null; ta = ta.parent)
            {
                for (Transform tb = b.transform; tb != null; tb = tb.parent)
                {
                    if (ta == tb) return ta.gameObject;
                }
            }
            return null;
        }

        /// <summary>The GraphicRaycaster of the nearest canvas above the object, if enabled.</summary>
        internal static GraphicRaycaster RaycasterFor(GameObject target)
        {
            if (target == null) return null;
            Canvas canvas = Canvas.Find(target.transform);
            if (canvas == null) return null;
            GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
            return raycaster != null && raycaster.isActiveAndEnabled ? raycaster : null;
        }

        /// <summary>
        /// The topmost raycast target under the screen point: an active graphic with raycastTarget
        /// on a canvas with a GraphicRaycaster, not under a CanvasGroup that lets raycasts through,
        /// inside its rect and inside any RectMask2D above it.
        /// </summary>
        internal static bool RaycastTop(Vector2 screenPoint, out RaycastResult result)
        {
            result = default;
            Canvas.DriveAll();
            Graphic best = null;
            GraphicRaycaster bestModule = null;
            Dictionary<Transform, int> order = HierarchyOrder();
            foreach (Graphic graphic in Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                if (graphic == null || !graphic.IsActive() || !graphic.raycastTarget) continue;
                RectTransform rect = graphic.rectTransform;
                if (rect == null) continue;
                GraphicRaycaster module = RaycasterFor(graphic.gameObject);
                if (module == null) continue;
                if (!CanvasGroup.AllowsRaycasts(graphic.transform)) continue;
                Camera cam = module.eventCamera;
                if (!RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, cam)) continue;
                if (!InsideMasks(graphic.transform, screenPoint, cam)) continue;
                if (best == null || DrawsAbove(graphic, best, order))
                {
                    best = graphic;
                    bestModule = module;
                }
            }
            if (best == null) return false;
            result = new RaycastResult { gameObject = best.gameObject, module = bestModule, screenPosition = screenPoint };
            return true;
        }

        private static bool InsideMasks(Transform start, Vector2 screenPoint, Camera cam)
        {
            for (Transform t = start.parent; t != null; t = t.parent)
            {
                RectTransform rect = t as RectTransform;
                if (rect == null) continue;
                RectMask2D rectMask = t.GetComponent<RectMask2D>();
                bool clips = rectMask != null && rectMask.isActiveAndEnabled;
                if (clips && !RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, cam)) return false;
            }
            return true;
        }

        /// <summary>Overlay canvases draw over the others; then the higher sorting order; then later in the hierarchy.</summary>
        private static bool DrawsAbove(Graphic a, Graphic b, Dictionary<Transform, int> order)
        {
            int layerA = SortLayer(a.canvas), layerB = SortLayer(b.canvas);
            if (layerA != layerB) return layerA > layerB;
            int orderA = a.canvas.EffectiveSortingOrder, orderB = b.canvas.EffectiveSortingOrder;
            if (orderA != orderB) return orderA > orderB;
            return CompareHierarchy(a.transform, b.transform, order) > 0;
        }

        private static int SortLayer(Canvas canvas)
        {
            return canvas != null && canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? 1 : 0;
        }

        /// <summary>Orders two transforms as a depth-first walk of the hierarchy meets them.</summary>
        internal static int CompareHierarchy(Transform a, Transform b, Dictionary<Transform, int> order)
        {
            int orderA = order.TryGetValue(a, out int ia) ? ia : -1;
            int orderB = order.TryGetValue(b, out int ib) ? ib : -1;
            return orderA.CompareTo(orderB);
        }

        /// <summary>Sorts components into hierarchy order (scenes in load order, each depth first).</summary>
        internal static List<T> InHierarchyOrder<T>(IEnumerable<T> components) where T : Component
        {
            Dictionary<Transform, int> order = HierarchyOrder();
            return components
                .Where(c => c != null)
                .Select((c, i) => (c, i))
                .OrderBy(x => order.TryGetValue(x.c.transform, out int index) ? index : int.MaxValue)
                .ThenBy(x => x.i)
                .Select(x => x.c)
                .ToList();
        }

        internal static Dictionary<Transform, int> HierarchyOrder()
        {
            var order = new Dictionary<Transform, int>();
            foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (!order.ContainsKey(t)) order[t] = order.Count;
            }
            return order;
        }
    }
}
