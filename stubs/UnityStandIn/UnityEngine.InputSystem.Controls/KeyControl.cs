// Stand-in for UnityEngine.InputSystem.Controls.KeyControl (Input System package): one keyboard key as a button.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>One key of the keyboard.</summary>
    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }

        internal KeyControl(Key key)
        {
            keyCode = key;
        }
    }
}
