// Stand-in for UnityEngine.Sprite: a rectangle of a texture with a pivot (inert: nothing is drawn).
using System;

namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>The pivot in pixels from the rectangle's bottom-left corner, as Unity reports it.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>The nine-slice border in pixels (left, bottom, right, top); zero for a sprite made with Create.</summary>
        public Vector4 border { get; private set; }

        /// <summary>pivot is given relative to the rectangle (0..1), as in Unity.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (pixelsPerUnit <= 0f) pixelsPerUnit = 100f;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                name = texture.name,
            };
        }
    }
}
