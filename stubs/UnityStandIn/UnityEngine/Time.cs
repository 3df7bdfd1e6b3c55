// Stand-in for UnityEngine.Time: the clock that the host's frames advance.
namespace UnityEngine
{
    /// <summary>
    /// Advances only when the host calls Advance, so realtimeSinceStartup counts frame steps, not
    /// wall-clock time as in Unity.
    /// </summary>
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        internal static void Reset()
        {
            deltaTime = unscaledDeltaTime = time = unscaledTime = realtimeSinceStartup = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 1f / 3f;
        }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = Mathf.Min(dt, maximumDeltaTime) * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }
}
