// Stand-in for UnityEngine.InputSystem.Controls.Vector2Control (Input System package): a two-axis value such as the pointer position.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A Vector2 value the host sets (pointer position, motion or scroll of this frame).</summary>
    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue()
        {
            return value;
        }
    }
}
