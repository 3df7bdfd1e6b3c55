/*
 * Holds the tuning values for one close-up scene in which a child comes up to the camera: screen
 * tint and vignette, fade and dip timing, where the walk starts and stops, camera framing, knocks,
 * BGM and voice changes, and subtitle pacing. The default constructor gives the greeting form. The
 * three static factories start from those field defaults and override only a few fields each.
 * WithDistance returns a copy with only the stop distance changed. ChangesBgm compares pitch and
 * volume to 1 with a float tolerance.
 */
using System;
using UnityEngine;

/// <summary>
/// 子がカメラの前に来る演出(<see cref="HomeCloseUpDirector.PlayLive"/>・<see cref="HomeCloseUpDirector.PlayChoice"/>)の見せ方。
/// 画面の色・暗転・歩いて来るか・止まる距離・寄り・ノック・声・字幕の速さを持つ(仮置きの値)。
/// ふだんの形(お出迎え・久しぶり)は new、ほかは CreateKnock・CreateFarewell・CreateDistant で作る。
/// </summary>
[Serializable]
public class HomeLiveStyle
{
    [Header("画面")]
    [Tooltip("画面全体に重ねる色(明るい場面は暖かい色を薄く)")]
    public Color tint = new Color(1f, 0.72f, 0.45f, 0.12f);

    [Tooltip("画面の四隅を暗くする濃さ")]
    [Range(0f, 1f)]
    public float vignette = 0.35f;

    [Tooltip("UI が退いて、部屋の絵だけになるまでの時間(秒)")]
    [Min(0.05f)]
    public float fadeTime = 0.6f;

    [Tooltip("UI が退く間に、画面をちらつかせるか")]
    public bool flicker;

    /// <summary>
    /// With the default 0.6 s, the screen darkens for 0.3 s and clears for 0.3 s.
    /// </summary>
    [Tooltip("子を置くための暗転の時間(秒。半分で暗くし、半分で明ける)。0 なら暗転しない")]
    [Min(0f)]
    public float dipTime = 0.6f;

    [Header("立ち位置")]
    [Tooltip("子が止まる、カメラからの距離(m)")]
    [Min(0.4f)]
    public float distance = 1.3f;

    [Tooltip("離れた所から歩いて来るか(false ならその場に立つ)")]
    public bool walkIn = true;

    /// <summary>
    /// With the defaults the child starts 3.2 m away and stops at 1.3 m, so it walks about 1.9 m
    /// closer.
    /// </summary>
    [Tooltip("歩き始める、カメラからの距離(m)")]
    [Min(0.4f)]
    public float walkStartDistance = 3.2f;

    [Tooltip("歩き始める所を、横へずらす量(m。マイナスで反対の側)")]
    public float walkStartSide = 0.8f;

    [Header("カメラ")]
    [Tooltip("カメラが見る点を、頭の骨からどれだけ下げるか(m)")]
    public float lookDown = 0.08f;

    [Tooltip("寄った時のカメラの画角(縦・度)")]
    [Range(10f, 60f)]
    public float fieldOfView = 34f;

    [Tooltip("カメラが寄りきるまでの時間(秒)")]
    [Min(0.1f)]
    public float cameraTime = 1.4f;

    [Header("音")]
    [Tooltip("心臓の音を鳴らすか")]
    public bool heartbeat;

    /// <summary>
    /// Each round is two hits, so CreateKnock's count of 2 gives four hits spaced by knockInterval.
    /// </summary>
    [Tooltip("画面を拳でたたく回数(1回で2打)。0 ならたたかない")]
    [Min(0)]
    public int knockCount;

    [Tooltip("たたく回の間(秒)")]
    [Min(0f)]
    public float knockInterval = 0.6f;

    [Tooltip("たたく音の大きさ。0 なら音は出さず、揺れだけ")]
    [Range(0f, 1f)]
    public float knockVolume = 0.8f;

    [Tooltip("たたいた時に部屋の絵を揺らす幅(画面の点)")]
    [Min(0f)]
    public float knockShake = 10f;

    [Tooltip("BGM の高さの倍率(1 なら変えない)")]
    [Range(0.3f, 1f)]
    public float bgmPitch = 1f;

    [Tooltip("BGM の大きさの倍率(1 なら変えない)")]
    [Range(0f, 1f)]
    public float bgmVolume = 1f;

    [Header("会話")]
    [Tooltip("ひとことボイスの高さの倍率")]
    [Range(0.5f, 1.5f)]
    public float voicePitch = 1f;

    [Tooltip("ひとことボイスの大きさ(その子の声の大きさに掛ける)")]
    [Range(0f, 1f)]
    public float voiceVolume = 0.9f;

    [Tooltip("字幕の文字が出る速さ(1秒の文字数)")]
    [Min(1f)]
    public float charactersPerSecond = 16f;

    /// <summary>
    /// The default of 0 waits for a press on every line. Only CreateKnock sets a hold, of 2.5 s.
    /// </summary>
    [Tooltip("1行を出し終えてから、押さなくても次へ進むまでの秒数。0 なら押すまで待つ")]
    [Min(0f)]
    public float autoHold;

    [Tooltip("終わりに暗転したまま終えるか(このあとシーンを移す時)")]
    public bool keepBlackAtEnd;

    /// <summary>BGM を変えるか(高さか大きさが 1 でない)。</summary>
    public bool ChangesBgm => !Mathf.Approximately(bgmPitch, 1f) || !Mathf.Approximately(bgmVolume, 1f);

    /// <summary>止まる距離だけを変えた写し。</summary>
    public HomeLiveStyle WithDistance(float newDistance)
    {
        // MemberwiseClone copies every field; all of them are values, so the copy shares nothing.
        HomeLiveStyle copy = (HomeLiveStyle)MemberwiseClone();
        // Only the copy changes, so the style it was taken from keeps its own distance.
        copy.distance = newDistance;
        return copy;
    }

    /// <summary>放置の時の「ガラスをたたく」見せ方。ガラスの近くまで来て、2回たたく。</summary>
    public static HomeLiveStyle CreateKnock()
    {
        // Fields not listed keep their declared defaults, so the knock still walks in (walkIn
        // true) and still dips for 0.6 s.
        return new HomeLiveStyle
        {
            tint = new Color(0f, 0f, 0f, 0f),
            vignette = 0.25f,
            distance = 0.75f,
            walkStartDistance = 2.6f,
            fieldOfView = 38f,
            knockCount = 2,
            autoHold = 2.5f,
        };
    }

    /// <summary>タイトルへ戻る時の「行かないで」の見せ方。暗い色で、終わりは暗転したまま(そのままシーンを移す)。</summary>
    public static HomeLiveStyle CreateFarewell()
    {
        // walkStartDistance keeps its default of 3.2 m, so with the 1.1 m stop the walk covers
        // about 2.1 m.
        return new HomeLiveStyle
        {
            tint = new Color(0.12f, 0.16f, 0.32f, 0.25f),
            vignette = 0.6f,
            distance = 1.1f,
            fieldOfView = 32f,
            heartbeat = true,
            bgmPitch = 0.85f,
            bgmVolume = 0.5f,
            voicePitch = 0.95f,
            charactersPerSecond = 13f,
            keepBlackAtEnd = true,
        };
    }

    /// <summary>交友の出来事の見せ方。暖かい色なしで、カメラの少し手前で止まる。</summary>
    public static HomeLiveStyle CreateDistant()
    {
        // The start at 4 m stays beyond the 2.2 m stop, so the child still walks toward the
        // camera.
        return new HomeLiveStyle
        {
            tint = new Color(0f, 0f, 0f, 0f),
            vignette = 0.2f,
            distance = 2.2f,
            walkStartDistance = 4f,
            fieldOfView = 40f,
        };
    }
}
