// Stand-in for UnityEngine.RectTransform: anchors, pivot and size kept as data, with the rect they give.
namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 sizeDeltaValue = new Vector2(100f, 100f);

        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);

        // As in Unity, anchors and pivot keep anchoredPosition when they change.
        public Vector2 anchorMin { get { return anchorMinValue; } set { Vector2 ap = anchoredPosition; anchorMinValue = value; anchoredPosition = ap; } }
        public Vector2 anchorMax { get { return anchorMaxValue; } set { Vector2 ap = anchoredPosition; anchorMaxValue = value; anchoredPosition = ap; } }
        public Vector2 pivot { get { return pivotValue; } set { Vector2 ap = anchoredPosition; pivotValue = value; anchoredPosition = ap; } }
        public Vector2 sizeDelta { get { return sizeDeltaValue; } set { sizeDeltaValue = value; } }

        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y) - AnchorReference(); }
            set
            {
                Vector2 p = value + AnchorReference();
                localPosition = new Vector3(p.x, p.y, localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The rect in local space, pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = ParentSize();
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 ParentSize()
        {
            if (parentValue is RectTransform p) return p.rect.size;
            return new Vector2(Screen.width, Screen.height);
        }

        /// <summary>Where the anchors' reference point lies in the parent's local space.</summary>
        private Vector2 AnchorReference()
        {
            Rect pr = parentValue is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
            Vector2 aMin = new Vector2(pr.x + pr.width * anchorMin.x, pr.y + pr.height * anchorMin.y);
            Vector2 aMax = new Vector2(pr.x + pr.width * anchorMax.x, pr.y + pr.height * anchorMax.y);
            return new Vector2(Mathf.Lerp(aMin.x, aMax.x, pivot.x), Mathf.Lerp(aMin.y, aMax.y, pivot.y));
        }

        /// <summary>
        /// This stub throws on a null array, and on an array shorter than four after filling the
        /// slots that fit. Unity instead logs an error and returns without writing, both here and
        /// in GetWorldCorners.
        /// </summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }
}
