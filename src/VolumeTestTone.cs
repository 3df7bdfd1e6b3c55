/*
 * Builds one mono sine-wave clip in Awake and plays it from the start each time Play is called,
 * through a 2D AudioSource. The component owns the clip and destroys it in OnDestroy. Frequency,
 * duration and amplitude are read only while the clip is built, so later inspector changes are not
 * heard.
 */
using UnityEngine;

/// <summary>
/// ミキサーの音量を指で動かして確かめるための、一定の高さで鳴る短い音。
///
/// 声（AudioSource）のどれかに付けて、ボタンから Play を呼ぶ。ミキサーの音量を
/// 動かしながら何度も鳴らせば、音量の変わり方を聞き比べられる。値を決めたら外す。
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class VolumeTestTone : MonoBehaviour
{
    [Tooltip("音の高さ(Hz)")]
    [SerializeField][Min(50f)] private float frequency = 880f;

    [Tooltip("音の長さ(秒)")]
    [SerializeField][Min(0.05f)] private float duration = 0.25f;

    [Tooltip("音の大きさ(0〜1)。ミキサーの音量とは別の、元の音の大きさ")]
    [SerializeField][Range(0f, 1f)] private float amplitude = 0.5f;

    private AudioSource audioSource;
    private AudioClip clip;

    private void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        audioSource.playOnAwake = false;
        // Fully 2D, so the listener's distance and direction do not change the loudness being
        // compared.
        audioSource.spatialBlend = 0f;
        clip = CreateTone();
        audioSource.clip = clip;
    }

    private void OnDestroy()
    {
        if (clip != null)
        {
            Destroy(clip);
        }
    }

    public void Play()
    {
        if (audioSource == null)
        {
            return;
        }

        // 鳴っていたら頭から鳴らし直す。
        audioSource.Stop();
        audioSource.Play();
    }

    private AudioClip CreateTone()
    {
        int rate = AudioSettings.outputSampleRate;
        // For example, 48000 Hz × 0.25 s gives 12000 samples. Max keeps at least one sample.
        int samples = Mathf.Max(1, Mathf.RoundToInt(rate * duration));
        float[] data = new float[samples];

        for (int i = 0; i < samples; i++)
        {
            float time = i / (float)rate;

            // 終わりが切れないように、終わりの 2 割でだんだん弱める。
            float fadeOut = i / (float)samples;
            // With 12000 samples the fade starts at sample 9600 and falls linearly: at 0.9 of the
            // clip the envelope is 0.5, and near the end it is close to 0.
            float envelope = fadeOut < 0.8f ? 1f : (1f - fadeOut) / 0.2f;
            data[i] = Mathf.Sin(2f * Mathf.PI * frequency * time) * amplitude * envelope;
        }

        // The clip's rate equals the output rate used for the time values above, so it plays at
        // the set frequency.
        var clip = AudioClip.Create("TestTone", samples, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
