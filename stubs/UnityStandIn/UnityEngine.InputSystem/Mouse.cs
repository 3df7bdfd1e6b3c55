// Stand-in for UnityEngine.InputSystem.Mouse (Input System package): the mouse the host moves and clicks through UnityStandIn.Engine.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The one mouse. position is in screen pixels (origin bottom left); delta holds what the host moved
    /// since the last frame ended; the wheel is never scrolled, so scroll stays zero.
    /// </summary>
    public class Mouse
    {
        public static Mouse current { get; private set; }

        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();

        private Mouse()
        {
        }

        /// <summary>Boot: a fresh mouse at (0, 0) with no button held.</summary>
        internal static void ResetDevice()
        {
            current = new Mouse();
        }

        /// <summary>Button 0 is left, 1 right, 2 middle (as PointerEventData and the old Input.GetMouseButton).</summary>
        internal ButtonControl Button(int button)
        {
            switch (button)
            {
                case 0: return leftButton;
                case 1: return rightButton;
                case 2: return middleButton;
                default: throw new System.ArgumentOutOfRangeException(nameof(button), button, "0 left, 1 right, 2 middle");
            }
        }

        internal void MoveTo(Vector2 point)
        {
            delta.value += point - position.value;
            position.value = point;
        }

        /// <summary>End of a frame: edges and the frame's motion are spent.</summary>
        internal void EndFrame()
        {
            leftButton.ClearEdges();
            rightButton.ClearEdges();
            middleButton.ClearEdges();
            delta.value = Vector2.zero;
        }
    }
}
