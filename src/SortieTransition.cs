/*
 * Shows a black full-screen curtain and a helicopter sound around a scene launch, using a single
 * object that survives the scene load and one coroutine that runs every step. The static current
 * field keeps a second call from starting another transition while one is running. The object
 * registers for the map-ready event while enabled and records the event in a flag that is cleared
 * just before launch. All fades and waits advance by the unscaled frame time, capped per frame, so
 * a paused time scale or a long loading frame does not skip a fade.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ステージ選択から戦闘へ、シーンを移す間の暗転。ヘリコプターの音つき。
/// <list type="number">
/// <item>BGM を止める</item>
/// <item>ヘリの音を効果音バス(SE)へ出す(SortieTransitionConfig)</item>
/// <item>画面を黒くする</item>
/// <item>出撃(シーンを読み込む)</item>
/// <item>戦場のマップができたと知らせが来るまで、真っ黒のまま待つ。
/// 知らせが来なくても、最長の時間を過ぎたら先へ進む</item>
/// <item>すこし待つ — 出たばかりの数コマは重くてカクつく</item>
/// <item>画面を見えるようにし、ヘリの音も消していく</item>
/// </list>
/// <para>出撃に失敗した時は、画面をもう一度見えるようにする。</para>
///
/// <para>暗転は独立した Canvas に描く。音はこの GameObject にぶら下げ、
/// シーンを読み込んでも消えないようにする。</para>
/// </summary>
public class SortieTransition : MonoBehaviour
{
    /// <summary>戦闘の UI より上に描く。</summary>
    private const int SortingOrder = 1000;

    /// <summary>1コマに進める時間の上限。</summary>
    private const float MaxStep = 0.1f;

    private SortieTransitionConfig config;
    private Image curtain;
    private AudioSource source;
    /// <summary>
    /// Set by HandleMapReady and cleared just before launch, so only an event that arrives after
    /// the launch counts.
    /// </summary>
    private bool isMapReady;

    /// <summary>
    /// Non-null while a transition is running; OnDestroy clears it when the object is destroyed.
    /// </summary>
    private static SortieTransition current;

    // =========================================================================
    //  ドメインリロード無しで入って来る時
    // =========================================================================

    /// <summary>
    /// ドメインリロードを省いた Play mode で、前回の <see cref="current"/> が残らないようにする。
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        current = null;
    }

    // =========================================================================
    //  入口
    // =========================================================================

    /// <summary>
    /// 暗転とヘリの音を流してから出撃する。<paramref name="launch"/> が読み込みを始める。
    /// 戻り値は暗転を始めたか(すでに暗転中なら true、設定が無ければ false)。
    /// </summary>
    public static bool Play(Func<bool> launch)
    {
        if (launch == null) return false;
        // A transition that is already running counts as started, and the new launch is not
        // called.
        if (current != null) return true;

        SortieTransitionConfig settings = SortieTransitionConfig.Load();
        if (settings == null)
        {
            Debug.LogWarning("[出撃] SortieTransitionConfig が Resources にないので、暗転とヘリの音なしで出撃します。");
            return false;
        }

        GameObject holder = new GameObject("SortieTransition");
        // This must be set before Run starts, because launch loads the new scene and the curtain
        // and sound must survive that load.
        DontDestroyOnLoad(holder);
        // Adding the component enables it, which subscribes HandleMapReady before the coroutine
        // begins.
        current = holder.AddComponent<SortieTransition>();
        current.Build(settings);
        current.StartCoroutine(current.Run(launch));
        return true;
    }

    private void OnEnable()
    {
        GameEvents.OnMapReady += HandleMapReady;
    }

    private void OnDisable()
    {
        GameEvents.OnMapReady -= HandleMapReady;
    }

    private void OnDestroy()
    {
        if (current == this) current = null;
    }

    private void HandleMapReady(MapContext map)
    {
        isMapReady = true;
    }

    // =========================================================================
    //  組み立て
    // =========================================================================

    private void Build(SortieTransitionConfig settings)
    {
        config = settings;

        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        // The raycaster together with a curtain that is a raycast target keeps clicks from
        // reaching the UI underneath while the screen is dark.
        gameObject.AddComponent<GraphicRaycaster>();

        // The curtain starts fully transparent, and Run's first fade brings it to black.
        curtain = UiRuntimeKit.CreateImage("Curtain", transform, null, new Color(0f, 0f, 0f, 0f), raycastTarget: true);
        UiRuntimeKit.Stretch(curtain.rectTransform, dimension: 0f);

        // ヘリの音は効果音バス(SE)へ出す。位置のない 2D の音にする。
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 0f;
        source.outputAudioMixerGroup = config.OutputGroup;
        source.clip = config.HelicopterClip;
        // Volume starts at 0 so the first fade can raise it together with the curtain.
        source.volume = 0f;
    }

    // =========================================================================
    //  流れ
    // =========================================================================

    private IEnumerator Run(Func<bool> launch)
    {
        // BGM を止める。
        GameEvents.RaiseBgmOverrideRequested(null, 1f, 0f);
        StartSound();

        // The curtain goes from alpha 0 to 1 while the volume goes from 0 to the configured level.
        yield return Fade(0f, 1f, 0f, config.Volume, config.FadeOutDuration);
        yield return Wait(config.HoldDuration);

        // 出撃の前に来た知らせは数えない。
        isMapReady = false;

        LoadTimer.Begin("出撃");
        if (!launch())
        {
            Debug.LogWarning("[出撃] 出撃できなかったので、暗転を戻します。");
            GameEvents.RaiseBgmOverrideCleared();
            // The fade back starts from the current volume, so the sound fades out while the
            // screen becomes visible again.
            yield return Fade(1f, 0f, source.volume, 0f, config.FadeInDuration);
            Destroy(gameObject);
            yield break;
        }

        // マップの準備の知らせを待つ。来なければ最長の時間であきらめる。
        float waited = 0f;
        // The waited time grows by at most 0.1 s per frame, so with a timeout of 8 the loop runs
        // for at least 80 frames even when frames are slow.
        while (!isMapReady && waited < config.MapReadyTimeout)
        {
            waited += Step();
            yield return null;
        }
        // On timeout the transition logs a warning and still goes on to the fade-in, so the screen
        // does not stay black.
        if (!isMapReady)
        {
            Debug.LogWarning($"[出撃] {config.MapReadyTimeout} 秒待っても、マップの準備ができた知らせが来ませんでした。暗転を戻します。");
        }

        yield return Wait(config.FadeInDelay);

        // 明るくし始めたら、入力を止めない。
        curtain.raycastTarget = false;
        // 画面を明るくする時間と、ヘリの音を消す時間は別々に取る。
        for (float total = Mathf.Max(config.FadeInDuration, config.SoundFadeOutDuration), startVolume = source.volume, elapsed = 0f;
             elapsed < total;
             elapsed += Step())
        {
            SetAlpha(1f - Ratio(elapsed, config.FadeInDuration));
            source.volume = Mathf.Lerp(startVolume, 0f, Ratio(elapsed, config.SoundFadeOutDuration));
            yield return null;
        }

        Destroy(gameObject);
    }

    private void StartSound()
    {
        AudioClip clip = config.HelicopterClip;
        if (clip == null)
        {
            Debug.LogWarning("[出撃] SortieTransitionConfig の Helicopter Clip が空なので、ヘリの音は鳴りません。");
            return;
        }

        // 音のデータは先に読み込んでおく。
        clip.LoadAudioData();
        source.Play();
        if (config.ClipStartTime > 0f)
        {
            // 始める所が音の長さを越えないように抑える。
            source.time = Mathf.Clamp(config.ClipStartTime, 0f, Mathf.Max(0f, clip.length - MaxStep));
        }
    }

    private IEnumerator Fade(float fromAlpha, float toAlpha, float fromVolume, float toVolume, float seconds)
    {
        // With a duration of 0 or less the loop is skipped and only the end values below are set.
        for (float elapsed = 0f; elapsed < seconds; elapsed += Step())
        {
            float r = Ratio(elapsed, seconds);
            SetAlpha(Mathf.Lerp(fromAlpha, toAlpha, r));
            source.volume = Mathf.Lerp(fromVolume, toVolume, r);
            yield return null;
        }
        // These end values are set exactly, because the loop can stop at a ratio just below 1.
        SetAlpha(toAlpha);
        source.volume = toVolume;
    }

    private IEnumerator Wait(float seconds)
    {
        for (float elapsed = 0f; elapsed < seconds; elapsed += Step())
        {
            yield return null;
        }
    }

    private void SetAlpha(float alpha)
    {
        Color c = curtain.color;
        c.a = alpha;
        curtain.color = c;
    }

    /// <summary>Time.timeScale に左右されない1コマの時間。上限は <see cref="MaxStep"/>。</summary>
    private static float Step()
    {
        // Even a long frame moves the transition forward by at most 0.1 s.
        return Mathf.Min(Time.unscaledDeltaTime, MaxStep);
    }

    /// <summary>経過 / 期間。期間が 0 以下なら 1(ゼロ除算を避ける)。</summary>
    private static float Ratio(float elapsed, float seconds)
    {
        return seconds > 0f ? Mathf.Clamp01(elapsed / seconds) : 1f;
    }
}
