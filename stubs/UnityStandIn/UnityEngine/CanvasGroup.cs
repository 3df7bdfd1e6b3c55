// Stand-in for UnityEngine.CanvasGroup (Unity UI module): alpha, interactable and blocksRaycasts for a UI subtree.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Data the UI reads up the parent chain: Selectable.IsInteractable, the stand-in's raycasts and
    /// Engine.ScreenText (an object whose groups multiply to alpha 0 is not shown).
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;
        [SerializeField] private bool m_IgnoreParentGroups;

        public float alpha { get => m_Alpha; set => m_Alpha = value; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set => m_IgnoreParentGroups = value; }

        /// <summary>Walks the enabled groups from the object up, stopping after one that ignores its parents.</summary>
        internal static IEnumerable<CanvasGroup> GroupsAbove(Transform start)
        {
            for (Transform t = start; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    yield return group;
                    stop |= group.ignoreParentGroups;
                }
                if (stop) yield break;
            }
        }

        internal static bool AllowsInteraction(Transform start)
        {
            foreach (CanvasGroup group in GroupsAbove(start))
            {
                if (!group.interactable) return false;
            }
            return true;
        }

        internal static bool AllowsRaycasts(Transform start)
        {
            foreach (CanvasGroup group in GroupsAbove(start))
            {
                if (!group.blocksRaycasts) return false;
            }
            return true;
        }

        internal static float Alpha(Transform start)
        {
            float alpha = 1f;
            foreach (CanvasGroup group in GroupsAbove(start))
            {
                alpha *= group.alpha;
            }
            return alpha;
        }
    }
}
