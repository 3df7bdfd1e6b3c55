// Stand-in for UnityEngine.Localization.Settings.FallbackBehavior (Localization package): whether fallback locales are tried.
namespace UnityEngine.Localization.Settings
{
    public enum FallbackBehavior { UseProjectSettings = 0, DontUseFallback = 1, UseFallback = 2 }
}
