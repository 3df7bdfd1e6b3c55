// Stand-in for UnityEngine.QualitySettings: the quality levels Low, Medium and High, the current one and its change event.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Three levels, High (2) current at start. Changing the level raises activeQualityLevelChanged(previous, current).</summary>
    public static class QualitySettings
    {
        private static readonly string[] levelNames = { "Low", "Medium", "High" };
        private const int DefaultLevel = 2;

        private static int level = DefaultLevel;

        public static event Action<int, int> activeQualityLevelChanged;

        public static string[] names => (string[])levelNames.Clone();

        /// <summary>The render pipeline asset of the current level; none unless the host sets one.</summary>
        public static RenderPipelineAsset renderPipeline { get; set; }

        /// <summary>Vertical blanks to wait per frame (0 = no vsync); kept, nothing is paced by it.</summary>
        public static int vSyncCount { get; set; } = 1;

        public static int GetQualityLevel()
        {
            return level;
        }

        /// <summary>An index out of range is clamped to the levels there are; the event is raised only on a change.</summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            int next = Math.Clamp(index, 0, levelNames.Length - 1);
            if (next == level) return;
            int previous = level;
            level = next;
            activeQualityLevelChanged?.Invoke(previous, next);
        }

        internal static void ResetForBoot()
        {
            level = DefaultLevel;
            activeQualityLevelChanged = null;
            renderPipeline = null;
            vSyncCount = 1;
        }
    }
}
