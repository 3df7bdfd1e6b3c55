// Stand-in for UnityEngine.UI.HorizontalLayoutGroup (Unity UI package): a row layout, kept as data.
namespace UnityEngine.UI
{
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
}
