// Stand-in for UnityEngine.RectTransformUtility (Unity UI module): screen points and UI rectangles, from the RectTransforms' placement.
namespace UnityEngine
{
    /// <summary>
    /// A root canvas in a screen space mode places its RectTransform over the screen (world units
    /// are screen pixels, see Canvas), so a screen point on such a canvas is a world point on the
    /// rectangle's plane, whatever camera is passed. On a world space canvas (or with no canvas) the
    /// point is cast from the given camera onto the rectangle's plane.
    /// </summary>
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        private static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            Canvas.DriveRootOf(rect);

            Vector3 origin, direction;
            if (cam != null && !Canvas.IsOnScreenSpaceCanvas(rect))
            {
                Ray ray = cam.ScreenPointToRay(screenPoint);
                origin = ray.origin;
                direction = ray.direction;
            }
            else
            {
                origin = new Vector3(screenPoint.x, screenPoint.y, -100f);
                direction = Vector3.forward;
            }

            // Where the ray meets the plane the rectangle lies in.
            Vector3 normal = rect.rotation * Vector3.back;
            float facing = Vector3.Dot(direction, normal);
            if (Mathf.Approximately(facing, 0f)) return false;
            float distance = Vector3.Dot(rect.position - origin, normal) / facing;
            worldPoint = origin + direction * distance;
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }
    }
}
