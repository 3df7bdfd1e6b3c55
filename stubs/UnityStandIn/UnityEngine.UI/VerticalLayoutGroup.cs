// Stand-in for UnityEngine.UI.VerticalLayoutGroup (Unity UI package): a column layout, kept as data.
namespace UnityEngine.UI
{
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
}
