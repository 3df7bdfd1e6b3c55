// Stand-in for what Unity does at launch for its math and prefs parts: fresh random state and empty player prefs.
using UnityEngine;

namespace UnityStandIn
{
    public static partial class Engine
    {
        /// <summary>Boot: Random restarts from its fixed seed and PlayerPrefs is emptied.</summary>
        static partial void ResetMath()
        {
            UnityEngine.Random.InitState(0);
            PlayerPrefs.ResetForBoot();
        }
    }
}
