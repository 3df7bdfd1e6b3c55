// Stand-in for UnityEngine.PlayerPrefs: player preferences kept in memory for the run (emptied at Engine.Boot).
using System.Collections.Generic;

namespace UnityEngine
{
    public class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal static void ResetForBoot() => values.Clear();

        public static void SetInt(string key, int value) => values[key] = value;

        // A key stored as another type reads as the default, as in Unity.
        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
    }
}
