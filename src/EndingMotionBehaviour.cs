/*
 * Holds one motion clip's settings for the mixer, filled once by Init when the clip's playable is
 * created. Before Init runs, Speed and VoiceVolume are 1 and the other values are zero or false.
 */
using UnityEngine.Playables;

/// <summary>
/// 1つのモーションクリップの区間の中身(流し始める時刻・速さ・声などの設定)を持つ
/// </summary>
public class EndingMotionBehaviour : PlayableBehaviour
{
    public float StartTime { get; private set; }
    public float Speed { get; private set; } = 1f;
    public bool HidePartnerHead { get; private set; }
    public float VoiceVolume { get; private set; } = 1f;
    public bool BondVoice { get; private set; }

    public void Init(float startTime, float speed, bool hidePartnerHead, float voiceVolume = 1f, bool bondVoice = false)
    {
        BondVoice = bondVoice;
        HidePartnerHead = hidePartnerHead;
        StartTime = startTime;
        Speed = speed;
        VoiceVolume = voiceVolume;
    }
}
