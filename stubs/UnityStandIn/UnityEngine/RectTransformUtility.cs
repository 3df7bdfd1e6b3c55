// Stand-in for UnityEngine.RectTransformUtility (Unity UI module): screen points and UI rectangles, computed from RectTransform data.
namespace UnityEngine
{
    /// <summary>
    /// A rectangle under a root canvas in a screen space mode is placed from its RectTransform data
    /// (anchors, pivot, sizeDelta, anchoredPosition, localScale) down from the canvas, which covers
    /// Screen.width x Screen.height at the canvas scale factor. Rotations inside the canvas are not
    /// modelled. A rectangle on a world space canvas is placed by its transform and seen through the
    /// given camera.
    /// </summary>
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;

            if (TryGetScreenFrame(rect, out Vector2 pivotOnScreen, out Vector2 scale, out _))
            {
                if (scale.x == 0f || scale.y == 0f) return false;
                localPoint = new Vector2((screenPoint.x - pivotOnScreen.x) / scale.x, (screenPoint.y - pivotOnScreen.y) / scale.y);
                return true;
            }

            // World space: the point where the camera's ray meets the rectangle's plane.
            if (cam == null)
            {
                Vector3 flat = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
                localPoint = new Vector2(flat.x, flat.y);
                return true;
            }
            Ray ray = cam.ScreenPointToRay(screenPoint);
            Plane plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float distance)) return false;
            Vector3 local = rect.InverseTransformPoint(ray.GetPoint(distance));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return RectangleContainsScreenPoint(rect, screenPoint, null);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local)) return false;
            return LocalRect(rect).Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 screen = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }

        /// <summary>
        /// Where a rectangle under a screen space canvas sits on screen: the screen position of its
        /// pivot, the screen pixels per local unit, and its rect in local units (as RectTransform.rect).
        /// False when no screen space root canvas is above it.
        /// </summary>
        internal static bool TryGetScreenFrame(RectTransform rect, out Vector2 pivotOnScreen, out Vector2 scale, out Rect localRect)
        {
            pivotOnScreen = Vector2.zero;
            scale = Vector2.one;
            localRect = default;
            if (rect == null) return false;

            Canvas canvas = rect.GetComponent<Canvas>();
            if (canvas != null && canvas.enabled && canvas.isRootCanvas)
            {
                if (canvas.renderMode == RenderMode.WorldSpace) return false;
                float factor = canvas.scaleFactor;
                if (factor <= 0f) factor = 1f;
                Vector2 screen = new Vector2(Screen.width, Screen.height);
                Vector2 size = screen / factor;
                pivotOnScreen = Vector2.Scale(screen, rect.pivot);
                scale = new Vector2(factor, factor);
                localRect = new Rect(-Vector2.Scale(rect.pivot, size), size);
                return true;
            }

            RectTransform parent = rect.parent as RectTransform;
            if (parent == null || !TryGetScreenFrame(parent, out Vector2 parentPivot, out Vector2 parentScale, out Rect parentRect))
            {
                return false;
            }

            Vector2 ownSize = Vector2.Scale(parentRect.size, rect.anchorMax - rect.anchorMin) + rect.sizeDelta;
            Vector2 anchor = new Vector2(
                Mathf.LerpUnclamped(rect.anchorMin.x, rect.anchorMax.x, rect.pivot.x),
                Mathf.LerpUnclamped(rect.anchorMin.y, rect.anchorMax.y, rect.pivot.y));
            Vector2 pivotInParent = parentRect.min + Vector2.Scale(parentRect.size, anchor) + rect.anchoredPosition;

            pivotOnScreen = parentPivot + Vector2.Scale(pivotInParent, parentScale);
            Vector3 localScale = rect.localScale;
            scale = Vector2.Scale(parentScale, new Vector2(localScale.x, localScale.y));
            localRect = new Rect(-Vector2.Scale(rect.pivot, ownSize), ownSize);
            return true;
        }

        /// <summary>The rectangle in its own local units: from the screen frame when it has one, else RectTransform.rect.</summary>
        internal static Rect LocalRect(RectTransform rect)
        {
            return TryGetScreenFrame(rect, out _, out _, out Rect local) ? local : rect.rect;
        }

        /// <summary>The rectangle's centre on screen, when it sits under a screen space canvas.</summary>
        internal static bool TryGetScreenCenter(RectTransform rect, out Vector2 center)
        {
            center = Vector2.zero;
            if (!TryGetScreenFrame(rect, out Vector2 pivot, out Vector2 scale, out Rect local)) return false;
            center = pivot + Vector2.Scale(local.center, scale);
            return true;
        }
    }
}
