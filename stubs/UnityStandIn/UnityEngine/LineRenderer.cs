// Stand-in for UnityEngine.LineRenderer: the line's points, widths and colours, kept (inert: nothing is drawn); bounds from the points.
using System;

namespace UnityEngine
{
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }
    public enum LineAlignment { View = 0, TransformZ = 1 }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public int positionCount
        {
            get { return points.Length; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                var next = new Vector3[value];
                Array.Copy(points, next, Math.Min(points.Length, value));
                points = next;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            var next = (Vector3[])points.Clone();
            next[index] = position;
            points = next;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= points.Length)
            {
                Debug.LogError("LineRenderer.GetPosition index out of bounds!");
                return Vector3.zero;
            }
            return points[index];
        }

        /// <summary>Sets the first positions.Length points (positionCount stays, as in Unity).</summary>
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            var next = (Vector3[])points.Clone();
            Array.Copy(positions, next, Math.Min(positions.Length, next.Length));
            points = next;
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public LineAlignment alignment { get; set; } = LineAlignment.View;

        /// <summary>The box around the points (in world space, or moved by the transform when not useWorldSpace).</summary>
        internal override Bounds ComputeBounds()
        {
            if (transform == null) return default;
            if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Vector3 first = useWorldSpace ? points[0] : transform.TransformPoint(points[0]);
            var b = new Bounds(first, Vector3.zero);
            // The box covers only the points and leaves no room for the line's width, while
            // Unity's renderer bounds also take the width in.
            foreach (Vector3 p in points) b.Encapsulate(useWorldSpace ? p : transform.TransformPoint(p));
            return b;
        }
    }
}
