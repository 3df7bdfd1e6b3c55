// Stand-in for UnityEngine.InputSystem.Controls.AnyKeyControl (Input System package): a button held while any key is held.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>Pressed while at least one key is held; its press edge comes when the first key goes down.</summary>
    public class AnyKeyControl : ButtonControl
    {
        internal AnyKeyControl()
        {
        }
    }
}
