// Stand-in for UnityEngine.UIElements.StyleSheet (UI Toolkit): a style sheet asset, held by reference only.
namespace UnityEngine.UIElements
{
    /// <summary>An imported USS asset; the stand-in has no UI Toolkit, so it carries nothing but its name.</summary>
    public class StyleSheet : ScriptableObject
    {
    }
}
