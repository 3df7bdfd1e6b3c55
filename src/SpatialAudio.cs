using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// 効果音に位置をつけるための補助。
/// </summary>
public static class SpatialAudio
{
    /// <summary>親の下に音源を作る。出力先は <paramref name="output"/>。</summary>
    public static AudioSource CreateSource(Transform parent, string name, AudioMixerGroup output)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        AudioSource source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.outputAudioMixerGroup = output;
        return source;
    }

    /// <summary>
    /// 3D にする。<c>minDistance</c> までは一番大きく、<c>maxDistance</c> で聞こえなくなる
    /// (その間は線形に小さくなる)。
    /// </summary>
    public static void Make3D(AudioSource source, float minDistance, float maxDistance)
    {
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = minDistance;
        source.maxDistance = Mathf.Max(minDistance + 0.1f, maxDistance);
        // ドップラーは使わない。
        source.dopplerLevel = 0f;
    }

    /// <summary>2D に戻す。</summary>
    public static void Make2D(AudioSource source)
    {
        source.spatialBlend = 0f;
    }

    /// <summary>
    /// AudioListener を探す。無ければメインカメラ、それも無ければ null。
    /// </summary>
    public static Transform FindListener()
    {
#if UNITY_6000_0_OR_NEWER
        AudioListener listener = Object.FindFirstObjectByType<AudioListener>();
#else
        AudioListener listener = (AudioListener)Object.FindObjectOfType(typeof(AudioListener));
#endif
        if (listener != null) return listener.transform;
        return Camera.main != null ? Camera.main.transform : null;
    }

    /// <summary>リスナーから聞こえる距離か。リスナーが無ければ true。</summary>
    public static bool IsAudible(Transform listener, Vector3 position, float maxDistance)
    {
        if (listener == null) return true;
        return (listener.position - position).sqrMagnitude <= maxDistance * maxDistance;
    }
}
