/*
 * Timeline clip asset that stores which range of crowd members to move, between which named
 * markers, and with what animation and per-member variation. Its timeline start and end are not
 * serialized. SetTiming writes them, called either from the track when it builds its mixer or from
 * CreateBehaviour. Configure then copies them into each EndingCrowdBehaviour, so timing must be
 * set before a behaviour is made.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 遠くにいる群れの クリップ。群れの トラックに 置く。
///
/// どの番号の組を、どの目印から どの目印へ、どう動かすかを 持つ。
/// 動かす中身は <see cref="EndingCrowdBehaviour"/> が 受け持つ。
/// </summary>
public class EndingCrowdClip : PlayableAsset, ITimelineClipAsset
{
    [Tooltip("動かす組の、最初の番号と数")]
    [SerializeField, Min(0)] private int firstMember;
    [SerializeField, Min(1)] private int memberCount = 1;

    [Tooltip("どこから、どこへ(目印の名前)。To が空なら動かない")]
    [SerializeField] private string fromMarker;
    [SerializeField] private string toMarker;

    [Tooltip("目印のまわりに散らばる半径(m)")]
    [SerializeField, Min(0f)] private float spreadFrom = 3f;
    [SerializeField, Min(0f)] private float spreadTo = 3f;

    [Tooltip("向く先の目印(空なら進む向き)")]
    [SerializeField] private string lookMarker;

    [Tooltip("【EF-4】輪にする時の、内側の半径の割合(0 = 輪にせず円の中に散らばる。0.7 なら半径の 7割より内には入らない)。囲む群れが、真ん中の子に重ならないように")]
    [SerializeField, Range(0f, 1f)] private float ringInner;

    [Tooltip("動き")]
    [SerializeField] private AnimationClip animation;
    [SerializeField, Min(0f)] private float animationSpeed = 1f;
    [SerializeField] private bool loop = true;

    [Tooltip("動き方")]
    [SerializeField] private EndingEase ease;

    [Tooltip("1体ずつの、始まりの遅れ(クリップの長さに対する割合)と、動きの速さのばらつき(割合)")]
    [SerializeField, Range(0f, 0.8f)] private float stagger = 0.2f;
    [SerializeField, Range(0f, 0.5f)] private float speedJitter = 0.12f;

    [Tooltip("【TE-3】1体ずつの向きのばらつき(度。0 ならそろう)。動かない群れ(甲板に倒れた ADAM など)が、みな同じ向きにならないように")]
    [SerializeField, Range(0f, 180f)] private float facingJitter;

    [Tooltip("オフにすると、この組を隠す")]
    [SerializeField] private bool visible = true;

    /// <summary>
    /// Not serialized, so these stay zero until SetTiming runs for this asset.
    /// </summary>
    private double start;
    private double end;

    /// <summary>
    /// Offers no blending, looping or speed capabilities; overlapping clips are resolved by the
    /// mixer picking one clip per member.
    /// </summary>
    public ClipCaps clipCaps => ClipCaps.None;

    public string FromMarker => fromMarker;
    public string ToMarker => toMarker;
    public string LookMarker => lookMarker;
    public AnimationClip Animation => animation;
    public int FirstMember => firstMember;
    public int MemberCount => memberCount;
    public bool Visible => visible;

    /// <summary>
    /// Stores the values as given, without the clamping that the inspector ranges apply.
    /// </summary>
    public void Setup(int newFirst, int newCount, string newFrom, string newTo, float newSpreadFrom,
        float newSpreadTo, string newLook)
    {
        firstMember = newFirst;
        memberCount = newCount;
        fromMarker = newFrom;
        toMarker = newTo;
        spreadFrom = newSpreadFrom;
        spreadTo = newSpreadTo;
        lookMarker = newLook;
    }

    public void SetupMotion(AnimationClip newAnimation, float newSpeed, bool newLoop, float newStagger,
        float newSpeedJitter, EndingEase newEase, bool newVisible)
    {
        animation = newAnimation;
        animationSpeed = newSpeed;
        loop = newLoop;
        stagger = newStagger;
        speedJitter = newSpeedJitter;
        ease = newEase;
        visible = newVisible;
    }

    /// <summary>
    /// Clamped to the same ranges as the inspector attributes.
    /// </summary>
    public void SetupFacingJitter(float degrees) => facingJitter = Mathf.Clamp(degrees, 0f, 180f);
    public void SetupRing(float inner) => ringInner = Mathf.Clamp01(inner);

    /// <summary>クリップの 始まりと 終わりを 覚える (<see cref="EndingCrowdTrack"/> が 呼ぶ)</summary>
    public void SetTiming(double newStart, double newEnd)
    {
        start = newStart;
        end = newEnd;
    }

    public bool Loop => loop;

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        // Configure copies the current settings into the behaviour, so later edits to the asset do
        // not reach an existing playable.
        ScriptPlayable<EndingCrowdBehaviour> playable = ScriptPlayable<EndingCrowdBehaviour>.Create(graph);
        Configure(playable.GetBehaviour());
        return playable;
    }

    /// <summary>
    /// 始まりと 終わりを そろえて、グラフを 使わずに 中身を 作る
    /// </summary>
    public EndingCrowdBehaviour CreateBehaviour(double clipStart, double clipEnd)
    {
        // The timing is also stored on the shared asset, so a later CreatePlayable uses these
        // values.
        SetTiming(clipStart, clipEnd);
        EndingCrowdBehaviour behaviour = new EndingCrowdBehaviour();
        Configure(behaviour);
        return behaviour;
    }

    private void Configure(EndingCrowdBehaviour behaviour)
    {
        behaviour.Init(start, end, firstMember, memberCount, fromMarker, toMarker,
            spreadFrom, spreadTo, lookMarker);
        behaviour.InitMotion(animation, animationSpeed, loop, stagger, speedJitter, ease, visible);
        // Ring and facing jitter are set as properties rather than through Init.
        behaviour.RingInner = ringInner;
        behaviour.FacingJitter = facingJitter;
    }
}
