// Stand-in for UnityEngine.InputSystem.Controls.ButtonControl (Input System package): a button's held state and this frame's press edge.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// A button. isPressed is its state now; wasPressedThisFrame is true during the frame after the host
    /// pressed it, and is cleared when that frame ends.
    /// </summary>
    public class ButtonControl
    {
        private bool pressed;
        private bool pressedEdge;

        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressedEdge;

        internal void Press()
        {
            if (pressed) return;
            pressed = true;
            pressedEdge = true;
        }

        internal void Release()
        {
            if (!pressed) return;
            pressed = false;
        }

        /// <summary>Sets the held state, making an edge only when it changes.</summary>
        internal void SetPressed(bool value)
        {
            if (value) Press();
            else Release();
        }

        internal void ClearEdges()
        {
            pressedEdge = false;
        }
    }
}
