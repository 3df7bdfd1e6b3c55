// Stand-in for UnityEngine.UI.RectMask2D (Unity UI package): clips its children to its rect; nothing is drawn, but pointer raycasts outside it miss its children.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }
}
