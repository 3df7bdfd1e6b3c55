/*
 * Defines one ending cinematic as an asset: which story ending and event ids it covers, the set
 * scene to load additively, the rig prefab, the title key, skip and timeout timing, and the BGM
 * changes. The director reads these values through the getters and uses Matches to decide whether
 * an event belongs here. The Setup methods let code fill the serialized fields directly instead of
 * the inspector.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Defense/エンドの映像の定義", fileName = "EndingCinematic")]
public class EndingCinematicDefinition : ScriptableObject
{
    [Tooltip("どのエンドの映像か(StoryEnding の名前。セーブに残る名前と同じ)")]
    [SerializeField] private StoryEnding ending;

    /// <summary>
    /// An empty list makes Matches accept every event of this ending. Otherwise an event's Id must
    /// equal one of these strings exactly.
    /// </summary>
    [Tooltip("映像にする会話の Id(例 end_defection)。空なら、このエンドの会話は全部この映像で流す")]
    [SerializeField] private List<string> eventIds = new List<string>();

    [Tooltip("映像の景色のシーンの名前(Build Settings に入れておく)。足すように読み込み、終わったら外す")]
    [SerializeField] private string setSceneName;

    [Tooltip("カメラ・役・Timeline の入った撮影の一式(リグ)のプレハブ。景色のシーンの目印(EndingSetAnchor)の下に出す")]
    [SerializeField] private EndingCinematicRig rigPrefab;

    [Tooltip("最後に出すエンドの題名の文字のキー(表「UI」。例 ending.defection)")]
    [SerializeField] private string titleKey;

    [Tooltip("【EK-1】「会話の持ち主」の役に、だれも決まっていない時に入れる子(持ち主のいない、だれでも用の会話を、記録の画面から見返す時など)。仮置き")]
    [SerializeField] private UnitData fallbackOwner;

    [Header("飛ばす")]
    [Tooltip("Esc で飛ばせるか")]
    [SerializeField] private bool skippable = true;

    /// <summary>
    /// The director accepts Esc only once its elapsed time is strictly greater than this value.
    /// With 0.8, a press at exactly 0.8 seconds is still ignored.
    /// </summary>
    [Tooltip("始まってから何秒たったら飛ばせるか(会話を閉じた勢いで、すぐ飛んでしまわないように)。仮置き")]
    [SerializeField, Min(0f)] private float skipGuard = 0.8f;

    [Tooltip("飛ばした時に、黒く消していく秒数。仮置き")]
    [SerializeField, Min(0.05f)] private float skipFadeTime = 0.5f;

    /// <summary>
    /// Added to the rig's Duration. For a 20 second timeline with the default margin, the director
    /// forces completion once more than 25 seconds have passed.
    /// </summary>
    [Tooltip("Timeline の長さを、これだけ過ぎても終わらなければ、むりやり終える(止まったままにならないように)。秒。仮置き")]
    [SerializeField, Min(1f)] private float timeoutMargin = 5f;

    [Header("BGM(ホームの BGM を、この間だけ切り替える)")]
    [Tooltip("流す曲。空なら、ホームの曲のまま音量だけ変える")]
    [SerializeField] private AudioClip bgmClip;
    [Tooltip("曲の音量の倍率(0〜1)。仮置き")]
    [SerializeField, Range(0f, 1f)] private float bgmVolumeScale = 0.6f;
    [Tooltip("曲のピッチ。仮置き")]
    [SerializeField, Range(0.5f, 1.5f)] private float bgmPitch = 1f;
    /// <summary>
    /// Compared against the timeline's own time, not against real elapsed seconds, so skipping or
    /// timeouts do not shift it.
    /// </summary>
    [Tooltip("【EF-6】この秒(映像の時間)で、曲を消していく(最後を無音で終える映像のため)。0 なら最後まで流す。仮置き")]
    [SerializeField, Min(0f)] private float bgmSilenceTime;

    [Header("開発用")]
    [Tooltip("開発用のメニューで試しに流す時の会話の Id")]
    [SerializeField] private string devPreviewEventId;

    public StoryEnding Ending => ending;
    public IReadOnlyList<string> EventIds => eventIds;
    public string SetSceneName => setSceneName;
    public EndingCinematicRig RigPrefab => rigPrefab;
    public string TitleKey => titleKey;
    public bool Skippable => skippable;
    public float SkipGuard => skipGuard;
    public float SkipFadeTime => skipFadeTime;
    public float TimeoutMargin => timeoutMargin;
    public AudioClip BgmClip => bgmClip;
    public float BgmVolumeScale => bgmVolumeScale;
    public float BgmPitch => bgmPitch;
    public float BgmSilenceTime => bgmSilenceTime;
    public string DevPreviewEventId => devPreviewEventId;

    /// <summary>
    /// 会話の持ち主の手
    /// 「会話の持ち主」の役に、だれも決まっていない時に入れる子
    /// </summary>
    public UnitData FallbackOwner => fallbackOwner;

    /// <summary>
    /// Rejects null, events that are not of the Ending kind, and events of another ending before it
    /// looks at ids. Then an empty id list accepts the event, and otherwise the Id must be listed.
    /// </summary>
    public bool Matches(StoryEventData data)
    {
        if (data == null || data.Kind != StoryEventKind.Ending || data.Ending != ending)
        {
            return false;
        }
        return eventIds.Count == 0 || eventIds.Contains(data.Id);
    }

    /// <summary>
    /// Copies the ids into a new list, so later changes to the passed sequence do not reach this
    /// asset. Skip, timeout, pitch and silence fields keep their current values.
    /// </summary>
    public void Setup(StoryEnding newEnding, IEnumerable<string> newEventIds, string newSetSceneName, EndingCinematicRig newRigPrefab,
        string newTitleKey, AudioClip newBgmClip, float newBgmVolumeScale, string newDevPreviewEventId)
    {
        ending = newEnding;
        eventIds = new List<string>(newEventIds);
        setSceneName = newSetSceneName;
        rigPrefab = newRigPrefab;
        titleKey = newTitleKey;
        bgmClip = newBgmClip;
        bgmVolumeScale = newBgmVolumeScale;
        devPreviewEventId = newDevPreviewEventId;
    }

    /// <summary>
    /// 会話の持ち主の手
    /// </summary>
    public void SetupFallbackOwner(UnitData unit)
    {
        fallbackOwner = unit;
    }

    /// <summary>
    /// Negative times are clamped to 0, and the director treats 0 as never silencing the music.
    /// </summary>
    public void SetupBgmSilence(float time)
    {
        bgmSilenceTime = Mathf.Max(0f, time);
    }
}
