// Stand-in for UnityEngine.InputSystem.Controls.ButtonControl (Input System package): a button's held state and this frame's edges.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// A button. isPressed is its state now; wasPressedThisFrame / wasReleasedThisFrame are true during the
    /// frame after the host pressed / released it, and are cleared when that frame ends.
    /// </summary>
    public class ButtonControl
    {
        private bool pressed;
        private bool pressedEdge;
        private bool releasedEdge;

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
            releasedEdge = true;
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
            releasedEdge = false;
        }
    }
}
