/*
 * Plays one looping background clip with a fade-in, and cross-fades to event music and back on
 * request. Two AudioSources share the work: mainSource is the one fading in, and subSource holds
 * the outgoing track. SwitchTo swaps them whenever a new clip must start. A single Fade coroutine,
 * tracked in fading, ramps the main source's volume and pitch while fading the other out, then
 * stops it. Override requests and clears arrive through GameEvents while the component is enabled.
 */
using System.Collections;
using UnityEngine;

/// <summary>BGM を1本、始まった時から繰り返し流す</summary>
[RequireComponent(typeof(AudioSource))]
public class BgmPlayer : MonoBehaviour
{
    /// <summary>
    /// Acts as the base level: the normal track fades to it, and event tracks scale it by their
    /// volumeScale.
    /// </summary>
    [Tooltip("曲そのものの音量(0〜1)。オプションの BGM 音量とは別に、曲ごとの大きさの差をそろえるために使う")]
    [SerializeField] [Range(0f, 1f)] private float volume = 0.6f;

    [Tooltip("流し始めに、音量を0から上げていく時間(秒)")]
    [SerializeField] [Min(0f)] private float fadeInDuration = 1.5f;

    [Tooltip("【EV-5】イベントの BGM に切り替える時・戻す時に、かける時間(秒)。仮置き")]
    [SerializeField] [Min(0f)] private float switchDuration = 1.2f;

    [Tooltip("流す曲")]
    [SerializeField] private AudioClip clip;

    private AudioSource mainSource;
    private AudioSource subSource;
    /// <summary>
    /// Only one fade runs at a time; SwitchTo stops the current one first, so two coroutines never
    /// write the same sources.
    /// </summary>
    private Coroutine fading;

    private void Awake()
    {
        mainSource = GetComponent<AudioSource>();
        Setup(mainSource);

        // 切り替え用は、ここで足す。
        // 2本あると、前の曲が残ったままでも切り替えられる。Inspector には出さない
        subSource = gameObject.AddComponent<AudioSource>();
        // The added source copies the mixer group, so both cross-fade partners go through the same
        // output.
        subSource.outputAudioMixerGroup = mainSource.outputAudioMixerGroup;
        Setup(subSource);
    }

    private static void Setup(AudioSource source)
    {
        source.playOnAwake = false;
        source.loop = true;
        source.spatialBlend = 0f; // 2D
    }

    private void OnEnable()
    {
        GameEvents.OnBgmOverrideRequested += HandleOverrideRequested;
        GameEvents.OnBgmOverrideCleared += HandleOverrideCleared;
    }

    private void OnDisable()
    {
        GameEvents.OnBgmOverrideRequested -= HandleOverrideRequested;
        GameEvents.OnBgmOverrideCleared -= HandleOverrideCleared;
    }

    private void Start()
    {
        if (clip == null)
        {
            Debug.LogWarning("[BGM] Clip が未設定のため、BGM を流しません。", this);
            return;
        }

        // 音量は MainMixer 側で調整する。全体音量と効果音を分けたいので、AudioSource の Output には
        // 専用グループ（BGMVolume）を割り当てる（項目25）
        if (mainSource.outputAudioMixerGroup == null)
        {
            Debug.LogWarning("[BGM] AudioSource の Output が未設定です。MainMixer の BGM グループを設定してください。", this);
        }

        mainSource.clip = clip;
        mainSource.pitch = 1f;
        mainSource.volume = 0f;
        mainSource.Play();
        // The fade starts from the volume 0 set above, and target pitch 1 leaves pitch unchanged.
        fading = StartCoroutine(Fade(volume, 1f, fadeInDuration));
    }

    /// <summary>イベント用の BGM に切り替える。止めて流し直さず、クロスフェードで移る</summary>
    private void HandleOverrideRequested(AudioClip overrideClip, float pitch, float volumeScale)
    {
        // A null override clip falls back to the normal clip; volume is base times scale limited
        // to 0..1, e.g. 0.6*1.5 = 0.9, while 0.6*2 is clamped to 1.
        SwitchTo(overrideClip != null ? overrideClip : clip, pitch, Mathf.Clamp01(volume * volumeScale));
    }

    /// <summary>元の BGM に戻す</summary>
    private void HandleOverrideCleared()
    {
        SwitchTo(clip, 1f, volume);
    }

    private void SwitchTo(AudioClip target, float pitch, float targetVolume)
    {
        // Does nothing before Awake has found the source, or when there is no clip at all.
        if (target == null || mainSource == null)
        {
            return;
        }

        if (fading != null)
        {
            StopCoroutine(fading);
            fading = null;
        }

        // If the requested clip is already playing on the main source, no swap happens and only
        // volume and pitch are faded, so the track keeps its position.
        if (mainSource.clip != target || !mainSource.isPlaying)
        {
            // 鳴らす側と、鳴らし終わる側を交代する
            AudioSource swap = mainSource;
            mainSource = subSource;
            subSource = swap;

            mainSource.clip = target;
            // The new main source starts silent at its final pitch; the old one, now subSource, is
            // faded out by Fade from its current volume.
            mainSource.volume = 0f;
            mainSource.pitch = pitch;
            mainSource.Play();
        }

        fading = StartCoroutine(Fade(targetVolume, pitch, switchDuration));
    }

    /// <summary>指定した音量・速さまで、指定した時間でなめらかに変える</summary>
    private IEnumerator Fade(float toVolume, float toPitch, float seconds)
    {
        float fromVolume = mainSource.volume;
        float fromPitch = mainSource.pitch;
        // Captured before the loop; a sub source that is not playing counts as silent.
        float subFrom = subSource.isPlaying ? subSource.volume : 0f;

        // Unscaled time keeps fades moving while the game is paused or slowed; with seconds 0 the
        // loop is skipped and the end values are set at once.
        for (float elapsed = 0f; elapsed < seconds; elapsed += Time.unscaledDeltaTime)
        {
            float t = Mathf.Clamp01(elapsed / seconds);
            mainSource.volume = Mathf.Lerp(fromVolume, toVolume, t);
            mainSource.pitch = Mathf.Lerp(fromPitch, toPitch, t);

            if (subSource.isPlaying)
            {
                subSource.volume = subFrom * (1f - t);
            }

            yield return null;
        }

        mainSource.volume = toVolume;
        mainSource.pitch = toPitch;
        // Stopping the outgoing source frees it to become the next incoming track.
        subSource.Stop();
        fading = null;
    }
}
