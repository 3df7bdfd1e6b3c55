/*
 * Places character models in the hub room under a "Cast" object beneath the room origin. The cast
 * comes from one of three sources: a random choice from the owned roster and the data's chances
 * (Recast), a fixed list for the checking tool (ShowForTool), or a single character brought in
 * front of the camera, optionally walking there (ShowCloseUp, ShowCloseUpWalking). Setup must run
 * first, because it stores the origin and the data that every later call reads. HandleOpened and
 * HandleClosed show or hide the cast and play or stop each member's PlayableGraph. Each frame,
 * Update advances walking or gaze and then fades the VRM expression and mouth weights. Clear,
 * which runs before every new cast and on destroy, removes graphs and models and restores dimmed
 * room lights.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UniVRM10;

/// <summary>
/// 司令部(拠点シーン)に子を立たせる。
/// 歩いて着いたら、ちゃんと立つ(歩き→待機のブレンド)。
/// </summary>
public class HomeHubCast : MonoBehaviour
{
    /// <summary>
    /// Per-character state. Weights is indexed in step with Faces and FaceKeys, and Mixer is valid
    /// only for members created with a walk clip.
    /// </summary>
    private class CastMember
    {
        public UnitData Unit;
        public GameObject Root;
        public Vrm10Instance Vrm;
        public Transform Head;
        public PlayableGraph Graph;
        public FinisherFace Face = FinisherFace.Neutral;
        public bool Talking;
        /// <summary>
        /// One slot per entry of Faces, so slot i holds the current weight of FaceKeys[i].
        /// </summary>
        public readonly float[] Weights = new float[Faces.Length];
        /// <summary>
        /// Current weight of the "aa" mouth expression, kept between 0 and MouthMax by Update.
        /// </summary>
        public float Mouth;

        public UnitPreviewLife Life;
        /// <summary>
        /// The look target restored when viewer gaze ends or a look target is cleared.
        /// </summary>
        public Transform BaseTarget;

        public AnimationMixerPlayable Mixer;
        public bool Walking;
        public Vector3 WalkGoal;
        public Quaternion WalkEndRotation;
        /// <summary>
        /// Walk speed in metres per second, from MeasureWalkSpeed or the data fallback.
        /// </summary>
        public float WalkSpeed;

        public bool ViewerWanted;
        /// <summary>
        /// Seconds left before looking away from the viewer; a negative value means the gaze is
        /// held with no limit.
        /// </summary>
        public float GazeLeft;
        public bool Averted;
        /// <summary>
        /// Current yaw offset in degrees, applied on top of TurnBase; TurnGoal is the offset it
        /// moves toward.
        /// </summary>
        public float Turn;
        public float TurnGoal;
        public Quaternion TurnBase;
        public bool Turning;
    }

    private const string ModelRootName = "ModelRoot";

    private const string GunSocketName = "GunSocket";

    /// <summary>
    /// Fixed spring-simulation step of 1/60 second used by SettleSprings.
    /// </summary>
    private const float SettleStep = 1f / 60f;

    /// <summary>
    /// Fill light offset from the holder: 0.9 along its forward and 1.6 up, in world units.
    /// </summary>
    private const float FillLightForward = 0.9f;

    private const float FillLightHeight = 1.6f;

    private const string LogPrefix = "[ハブのふれあい]";

    private const float FaceFadeTime = 0.25f;

    /// <summary>
    /// Peak mouth weight while talking. With MouthSpeed 13, |sin| repeats every π/13 ≈ 0.24 s.
    /// </summary>
    private const float MouthMax = 0.45f;

    private const float MouthSpeed = 13f;

    /// <summary>
    /// Time for a full 0→1 mouth change, so the weight moves at most deltaTime/0.08 per frame.
    /// </summary>
    private const float MouthFadeTime = 0.08f;

    /// <summary>
    /// Mixer input slots shared by PlayIdle and SetWalkWeight.
    /// </summary>
    private const int IdleInput = 0;

    private const int WalkInput = 1;

    /// <summary>
    /// Fraction of walk speed kept at the goal: speed eases from 1 down to 0.35 during the stop
    /// blend.
    /// </summary>
    private const float WalkSlowest = 0.35f;

    /// <summary>
    /// Measured walk speeds outside 0.2–3 m/s are rejected in favour of the data fallback.
    /// </summary>
    private const float WalkSpeedMin = 0.2f;

    private const float WalkSpeedMax = 3f;

    private readonly List<CastMember> members = new List<CastMember>();

    /// <summary>
    /// Kept in the same order as members and exposed through Members.
    /// </summary>
    private readonly List<UnitData> memberUnits = new List<UnitData>();

    // 迫りの間、ほかの照明を落とす。
    private readonly List<Light> dimLights = new List<Light>();

    /// <summary>
    /// Original intensities, matched by index to dimLights, so restoring does not compound scaling.
    /// </summary>
    private readonly List<float> dimLightIntensities = new List<float>();

    private HomeLifeData data;

    private Transform origin;

    private Transform castRoot;

    /// <summary>
    /// hasCast and lastCastTime decide whether HandleOpened draws a new cast.
    /// </summary>
    private bool hasCast;

    private float lastCastTime;

    /// <summary>子が顔を向けるカメラ。</summary>
    private Transform viewer;

    /// <summary>
    /// Lights are searched by name only once; later calls reuse dimLights.
    /// </summary>
    private bool dimLightsFound;

    /// <summary>
    /// Current dim state, so repeated calls with the same value do nothing.
    /// </summary>
    private bool lightsDimmed;

    /// <summary>いま司令部に立っている子たち。</summary>
    public IReadOnlyList<UnitData> Members
    {
        get { return memberUnits; }
    }

    /// <summary>
    /// Must run before the other public calls. The Cast object is created even when data is null,
    /// but most later calls return early in that case.
    /// </summary>
    public void Setup(Transform roomOrigin)
    {
        origin = roomOrigin;
        data = HomeLifeData.Get();
        if (data == null)
        {
            Debug.Log(LogPrefix + " 設定(Resources/HomeLifeData)が無いので、司令部に子は立ちません。");
        }

        castRoot = new GameObject("Cast").transform;
        castRoot.SetParent(origin, false);
    }

    public void HandleOpened()
    {
        if (data == null || castRoot == null)
        {
            return;
        }

        // Recasts when nothing has been cast yet or when RecastSeconds of real time have passed.
        // For example, with RecastSeconds 300, reopening 120 s after the last cast keeps the same
        // cast.
        if (!hasCast || Time.realtimeSinceStartup - lastCastTime >= data.RecastSeconds)
        {
            Recast();
        }
        castRoot.gameObject.SetActive(true);
        foreach (CastMember member in members)
        {
            if (member.Graph.IsValid())
            {
                member.Graph.Play();
            }
            // Runs the spring bones forward so hair and cloth start at rest rather than swinging.
            // The 0.5 s default gives 30 steps.
            SettleSprings(member, data.StoryCatalog != null ? data.StoryCatalog.TalkSpringSettleTime : 0.5f);
        }
    }

    public void HandleClosed()
    {
        if (castRoot == null)
        {
            return;
        }

        // Graphs are stopped while hidden, and HandleOpened plays them again.
        castRoot.gameObject.SetActive(false);
        foreach (CastMember member in members)
        {
            if (member.Graph.IsValid())
            {
                member.Graph.Stop();
            }
        }
    }

    /// <summary>話し手の表情。</summary>
    public void SetFace(int index, FinisherFace face)
    {
        // Out-of-range indices are ignored, and Update fades to the new face over FaceFadeTime.
        if (index >= 0 && index < members.Count)
        {
            members[index].Face = face;
        }
    }

    public void SetTalking(int index, bool talking)
    {
        if (index >= 0 && index < members.Count)
        {
            members[index].Talking = talking;
        }
    }

    /// <summary>
    /// Returns every member to Neutral with the mouth closing, so all face weights fade to zero.
    /// </summary>
    public void ResetFaces()
    {
        foreach (CastMember member in members)
        {
            member.Face = FinisherFace.Neutral;
            member.Talking = false;
        }
    }

    private void Update()
    {
        // Nothing is animated while the cast is hidden or empty.
        if (members.Count == 0 || castRoot == null || !castRoot.gameObject.activeInHierarchy)
        {
            return;
        }

        // Per-frame weight change. At 60 fps with a 0.25 s fade, each weight moves about 0.067, so
        // a full face swap takes 0.25 s.
        float faceStep = Time.unscaledDeltaTime / FaceFadeTime;
        float mouthStep = Time.unscaledDeltaTime / MouthFadeTime;
        // One shared phase, so every talking member's mouth opens and closes in time with the
        // others.
        float mouthPhase = Mathf.Abs(Mathf.Sin(Time.unscaledTime * MouthSpeed));

        foreach (CastMember member in members)
        {
            // Walking members skip gaze and turning until they arrive.
            if (member.Walking)
            {
                StepWalk(member, Time.unscaledDeltaTime);
            }
            else
            {
                StepGaze(member, Time.unscaledDeltaTime);
            }

            // Members without a VRM runtime still walk and gaze but get no expressions.
            if (member.Vrm == null || member.Vrm.Runtime == null)
            {
                continue;
            }

            Vrm10RuntimeExpression expression = member.Vrm.Runtime.Expression;
            for (int i = 0; i < Faces.Length; i++)
            {
                // Only the Faces entry equal to member.Face moves toward 1. Neutral is not in
                // Faces, so Neutral fades every weight to 0.
                member.Weights[i] = Mathf.MoveTowards(member.Weights[i], Faces[i] == member.Face ? 1f : 0f, faceStep);
                expression.SetWeight(FaceKeys[i], member.Weights[i]);
            }

            // While talking, the target follows |sin| scaled by 0.45, and MoveTowards limits each
            // frame's change to mouthStep (about 0.21 at 60 fps).
            member.Mouth = Mathf.MoveTowards(member.Mouth, member.Talking ? MouthMax * mouthPhase : 0f, mouthStep);
            expression.SetWeight(MouthKey, member.Mouth);
        }
    }

    public void SetViewer(Transform cameraTransform)
    {
        viewer = cameraTransform;
    }

    /// <summary>
    /// カメラに顔を向ける(false で元の相手に戻す)。
    /// 好感度の段階に応じた秒数が過ぎたら目をそらす。
    /// </summary>
    public void SetLookAtViewer(int index, bool look)
    {
        if (index < 0 || index >= members.Count || members[index].Life == null)
        {
            return;
        }

        CastMember member = members[index];
        if (!look || viewer == null)
        {
            member.ViewerWanted = false;
            member.Averted = false;
            member.TurnGoal = 0f;
            member.Life.SetTarget(member.BaseTarget);
            return;
        }

        if (member.ViewerWanted)
        {
            return;
        }

        member.ViewerWanted = true;
        member.Averted = false;
        member.TurnGoal = 0f;
        // A negative result means StepGaze never looks away.
        member.GazeLeft = GetGazeSeconds(member);
        member.Life.SetTarget(viewer);
    }

    /// <summary>
    /// Returns -1, meaning hold the gaze, when there is no affection config or unit, or when the
    /// base target already is the viewer, as in a close-up. Otherwise it returns the data's seconds
    /// for the unit's affection stage.
    /// </summary>
    private float GetGazeSeconds(CastMember member)
    {
        AffectionConfig affection = data != null && data.StoryCatalog != null ? data.StoryCatalog.AffectionConfig : null;
        if (affection == null || member.Unit == null || member.BaseTarget == viewer)
        {
            return -1f;
        }

        return data.GetGazeSeconds(AffectionService.GetStage(affection, member.Unit.Id));
    }

    private void StepGaze(CastMember member, float deltaTime)
    {
        // The countdown runs only while the viewer gaze is wanted, not yet averted, and limited in
        // time.
        if (member.ViewerWanted && !member.Averted && member.GazeLeft >= 0f)
        {
            member.GazeLeft -= deltaTime;
            if (member.GazeLeft <= 0f)
            {
                member.Averted = true;
                member.Life.SetTarget(member.BaseTarget);
                // Only a member at the Distrust stage also turns its body away after looking away.
                if (data != null && data.StoryCatalog != null && data.StoryCatalog.AffectionConfig != null && member.Unit != null && AffectionService.GetStage(data.StoryCatalog.AffectionConfig, member.Unit.Id) == AffectionStage.Distrust && viewer != null && member.Root != null)
                {
                    // The sign comes from the member's x position in camera space. For example, a
                    // member at x = 0.5 (camera's right) with a 40° DistrustTurnAngle gets a
                    // TurnGoal of +40.
                    float away = viewer.InverseTransformPoint(member.Root.transform.position).x >= 0f ? 1f : -1f;
                    member.TurnGoal = away * data.DistrustTurnAngle;
                }
            }
        }

        // Nothing to do when no turn is under way and the goal is zero.
        if (member.Root == null || (!member.Turning && Mathf.Approximately(member.TurnGoal, 0f)))
        {
            return;
        }
        // The starting rotation is captured once, so Turn stays a pure offset from where the turn
        // began.
        if (!member.Turning)
        {
            member.TurnBase = member.Root.transform.rotation;
            member.Turning = true;
        }

        // Speed in degrees per second, so a full turn takes DistrustTurnTime; for example, 40°
        // over 0.5 s gives 80°/s. Max(1, …) keeps the speed positive when the angle is 0.
        float speed = data != null ? Mathf.Max(1f, data.DistrustTurnAngle) / data.DistrustTurnTime : 60f;
        member.Turn = Mathf.MoveTowards(member.Turn, member.TurnGoal, speed * deltaTime);
        member.Root.transform.rotation = member.TurnBase * Quaternion.Euler(0f, member.Turn, 0f);
        // Turning ends only once the offset has returned to zero with a zero goal. A turn-away
        // therefore holds until SetLookAtViewer clears TurnGoal.
        if (Mathf.Approximately(member.Turn, 0f) && Mathf.Approximately(member.TurnGoal, 0f))
        {
            member.Turn = 0f;
            member.Turning = false;
        }
    }

    public void SetDozing(int index, bool doze)
    {
        if (index >= 0 && index < members.Count && members[index].Life != null)
        {
            members[index].Life.SetDozing(doze);
        }
    }

    /// <summary>立っている子の足もとの世界座標。</summary>
    public bool TryGetFootPosition(int index, out Vector3 position)
    {
        position = default;
        if (index < 0 || index >= members.Count || members[index].Root == null)
        {
            return false;
        }

        position = members[index].Root.transform.position;
        return true;
    }

    /// <summary>
    /// Head is set only for humanoid animators, so this returns false for other models.
    /// </summary>
    public bool TryGetHeadPosition(int index, out Vector3 position)
    {
        position = default;
        if (index < 0 || index >= members.Count || members[index].Head == null)
        {
            return false;
        }

        position = members[index].Head.position;
        return true;
    }

    public Transform GetHead(int index)
    {
        return index < 0 || index >= members.Count ? null : members[index].Head;
    }

    /// <summary>
    /// A null target falls back to BaseTarget. Clearing ViewerWanted also stops the StepGaze timer.
    /// The snap flag is passed through to Life.
    /// </summary>
    public void SetLookTarget(int index, Transform target, bool snap = false)
    {
        if (index >= 0 && index < members.Count && members[index].Life != null)
        {
            members[index].ViewerWanted = false;
            members[index].Life.SetTarget(target != null ? target : members[index].BaseTarget, snap);
        }
    }

    /// <summary>
    /// 迫る演出。カメラのすぐ前へ子を立たせ、ほかの照明を落とす。
    /// </summary>
    /// <param name="fillLight">子を照らす光の強さの倍率。</param>
    /// <returns>置いた子の並びの位置(失敗したら -1)。</returns>
    public int ShowCloseUp(UnitData unit, Vector3 localPosition, float yaw, float fillLight)
    {
        // Returns 0 on success because a close-up replaces the whole cast with one member.
        return ShowCloseUpCore(unit, localPosition, yaw, fillLight, false, Vector3.zero);
    }

    /// <summary>
    /// <paramref name="fromLocal"/> から <paramref name="localPosition"/> まで歩いてきて、カメラの前に立つ。
    /// 歩きクリップが無いときは歩かずに立つ。
    /// </summary>
    public int ShowCloseUpWalking(
        UnitData unit,
        Vector3 fromLocal,
        Vector3 localPosition,
        float yaw,
        float fillLight)
    {
        return ShowCloseUpCore(unit, localPosition, yaw, fillLight, true, fromLocal);
    }

    public bool IsWalking(int index)
    {
        return index >= 0 && index < members.Count && members[index].Walking;
    }

    /// <summary>
    /// Clears the previous cast and stamps the time, so HandleOpened keeps this close-up until
    /// RecastSeconds pass.
    /// </summary>
    private int ShowCloseUpCore(UnitData unit, Vector3 localPosition, float yaw, float fillLight, bool walk, Vector3 fromLocal)
    {
        if (data == null || castRoot == null || unit == null)
        {
            return -1;
        }

        Clear();
        hasCast = true;
        lastCastTime = Time.realtimeSinceStartup;

        // Walking needs both the walk request and a WalkClip in data; otherwise the member starts
        // at the final spot with the given yaw.
        AnimationClip walkClip = walk && data.WalkClip != null ? data.WalkClip : null;
        Vector3 memberPosition = walkClip != null ? fromLocal : localPosition;
        float memberYaw = yaw;
        if (walkClip != null)
        {
            Vector3 toClose = localPosition - fromLocal;
            // Faces along the path, because Atan2(x, z) gives yaw about Y with +z as 0°. For
            // example, a path of (1, 0, 1) gives 45°. A near-zero path keeps the requested yaw.
            memberYaw = toClose.sqrMagnitude > 0.0001f ? Mathf.Atan2(toClose.x, toClose.z) * Mathf.Rad2Deg : yaw;
        }

        CastMember member = CreateMember(unit, new HomeLifeSpot
        {
            position = memberPosition,
            yaw = memberYaw,
            fillLight = fillLight,
        }, walkClip);
        if (member == null)
        {
            return -1;
        }
        // Walking also needs the mixer. Goal and end rotation are converted from origin-local to
        // world space once, here.
        if (walkClip != null && member.Mixer.IsValid())
        {
            member.Walking = true;
            member.WalkGoal = origin.TransformPoint(localPosition);
            member.WalkEndRotation = origin.rotation * Quaternion.Euler(0f, yaw, 0f);
            member.WalkSpeed = MeasureWalkSpeed(member, walkClip);
            Debug.Log(string.Format("{0} {1} が、{2:0.0}m 先のカメラの前まで歩いてきます(速さ {3:0.00}m/秒)。", LogPrefix, unit.name, Vector3.Distance(fromLocal, localPosition), member.WalkSpeed));
        }
        else if (walkClip != null)
        {
            member.Root.transform.SetPositionAndRotation(origin.TransformPoint(localPosition), origin.rotation * Quaternion.Euler(0f, yaw, 0f));
        }
        members.Add(member);
        memberUnits.Add(unit);
        // Room lights are dimmed only for close-ups; Clear restores them.
        SetRoomLightsDimmed(true);

        UnitPreviewLife life = member.Root.AddComponent<UnitPreviewLife>();
        // Looks at the camera when one is set, otherwise at its own head bone.
        Transform look = viewer != null ? viewer : member.Head;
        life.Setup(look, data.Life);
        member.Life = life;
        member.BaseTarget = look;

        castRoot.gameObject.SetActive(true);
        if (member.Graph.IsValid())
        {
            member.Graph.Play();
        }
        SettleSprings(member, data.StoryCatalog != null ? data.StoryCatalog.TalkSpringSettleTime : 0.5f);
        Debug.Log(LogPrefix + " " + unit.name + " を、カメラの前に立たせました(迫る演出)。");
        return 0;
    }

    /// <summary>
    /// Resetting hasCast makes the next HandleOpened draw a normal cast.
    /// </summary>
    public void EndCloseUp()
    {
        Clear();
        hasCast = false;
    }

    /// <summary>
    /// 点検ツール用。編成も確率も見ず、名簿をそのまま指定の場所に置く。
    /// </summary>
    public void ShowForTool(IList<UnitData> units, int placeIndex)
    {
        if (data == null || data.Places == null || placeIndex < 0 || placeIndex >= data.Places.Length)
        {
            return;
        }

        Clear();
        hasCast = true;
        Place(data.Places[placeIndex], units);
        castRoot.gameObject.SetActive(true);
    }

    /// <summary>開いたまま立ち位置を引き直す(点検ツール用)。</summary>
    public int RecastForDev()
    {
        if (data == null || castRoot == null)
        {
            return 0;
        }

        Recast(true);
        HandleOpened();
        return memberUnits.Count;
    }

    /// <summary>
    /// 編成と確率で立つ子と場所を決める。仲直りを待つ子がいればその子を1人で立たせる。
    /// </summary>
    private void Recast(bool ignoreChance = false)
    {
        Clear();
        hasCast = true;
        lastCastTime = Time.realtimeSinceStartup;

        HomeLiveEventGate gate = HomeLiveEventGate.Current;
        UnitData distant = gate != null && gate.Friendship != null ? gate.Friendship.PickReconcileStander() : null;
        // A reconciling character needs a solo place; if none exists, a normal cast is drawn
        // instead.
        HomeLifePlace distantPlace = distant != null ? PickPlace(false) : null;
        if (distantPlace != null)
        {
            Place(distantPlace, new[] { distant });
            Debug.Log(LogPrefix + " 司令部の「" + distantPlace.name + "」に、仲直りを待つ " + distant.name + " が1人で立ちました(クリックすると来ます)。");
            return;
        }

        {
            // A failed roll leaves the hub empty until the next recast.
            bool appears = ignoreChance || UnityEngine.Random.value < data.CastChance;
            if (!appears)
            {
                return;
            }
        }
        List<UnitData> roster = data.ForceConfig != null ? data.ForceConfig.BuildOwnedRoster() : new List<UnitData>();
        // Null entries are dropped so the counts below refer only to placeable units.
        roster.RemoveAll(unit => unit == null);
        if (roster.Count == 0)
        {
            return;
        }

        // Pairs are tried only with two or more units. If no place of the chosen kind exists, the
        // other kind is tried; with a single unit, only solo places are tried.
        bool pair = roster.Count >= 2 && UnityEngine.Random.value < data.PairChance;
        HomeLifePlace place = PickPlace(pair);
        if (place == null && roster.Count >= 2)
        {
            place = PickPlace(!pair);
        }
        else if (place == null)
        {
            place = PickPlace(false);
        }
        if (place == null)
        {
            Debug.LogWarning(LogPrefix + " 立つ場所が設定にありません。Tools → Defense → ホーム → ふれあいの設定を作り直す を実行してください。");
            return;
        }

        // Fisher–Yates shuffle, so the first one or two units used by Place are a uniform random
        // pick.
        for (int i = roster.Count - 1; i > 0; i--)
        {
            int swap = UnityEngine.Random.Range(0, i + 1);
            UnitData tmp = roster[i];
            roster[i] = roster[swap];
            roster[swap] = tmp;
        }
        Place(place, roster);
        if (memberUnits.Count > 0)
        {
            Debug.Log(LogPrefix + " 司令部の「" + place.name + "」に " + string.Join("・", memberUnits.ConvertAll(unit => unit.name)) + " が立ちました。");
        }
    }

    /// <summary>
    /// Uniform random choice among non-null places of the requested kind; returns null if there is
    /// none.
    /// </summary>
    private HomeLifePlace PickPlace(bool pair)
    {
        if (data.Places == null)
        {
            return null;
        }
        var candidates = new List<HomeLifePlace>();
        foreach (HomeLifePlace place in data.Places)
        {
            if (place != null && (pair ? place.IsPair : place.IsSolo))
            {
                candidates.Add(place);
            }
        }
        return candidates.Count > 0 ? candidates[UnityEngine.Random.Range(0, candidates.Count)] : null;
    }

    /// <summary>
    /// Uses the first one or two units and spots by index, so place.spots must have at least that
    /// many entries. Units whose model cannot be built are skipped, so fewer members than units may
    /// result.
    /// </summary>
    private void Place(HomeLifePlace place, IList<UnitData> units)
    {
        int count = Mathf.Min(place.IsPair ? 2 : 1, units.Count);
        for (int i = 0; i < count; i++)
        {
            CastMember member = CreateMember(units[i], place.spots[i]);
            if (member != null)
            {
                members.Add(member);
                memberUnits.Add(member.Unit);
            }
        }

        // 2人なら互いの頭を見る。1人なら場所の注視点を見る。
        for (int i = 0; i < members.Count; i++)
        {
            // In a pair, each member looks at the other's head. A missing head bone falls back to
            // the spot's look point.
            Transform lookAt = members.Count >= 2 ? members[i == 0 ? 1 : 0].Head : null;
            if (lookAt == null)
            {
                // The spot index is clamped to the last spot, so a missing second spot reuses the
                // first one's look point.
                lookAt = CreateLookPoint(members[i].Root.transform, place.spots[Mathf.Min(i, place.spots.Length - 1)].lookAt);
            }
            UnitPreviewLife life = members[i].Root.AddComponent<UnitPreviewLife>();
            life.Setup(lookAt, data.Life);
            members[i].Life = life;
            members[i].BaseTarget = lookAt;
        }
    }

    /// <summary>
    /// Copies the ModelRoot child of the selected outfit prefab under a new holder. The holder
    /// carries position, yaw, height scale and the fill light, so destroying it removes everything.
    /// Returns null when the prefab or ModelRoot is missing.
    /// </summary>
    private CastMember CreateMember(UnitData unit, HomeLifeSpot spot, AnimationClip walkClip = null)
    {
        Unit prefab = OutfitSelection.GetPrefab(unit, OutfitSelection.GetSelectedIndex(unit));
        Transform model = prefab != null ? prefab.transform.Find(ModelRootName) : null;
        if (model == null)
        {
            Debug.LogWarning(LogPrefix + " " + unit.name + " のプレハブか " + ModelRootName + " が見つからないので、司令部に立たせられません。", this);
            return null;
        }

        GameObject holder = new GameObject("Cast_" + unit.Id);
        holder.transform.SetParent(castRoot, false);
        holder.transform.position = origin.TransformPoint(spot.position);
        holder.transform.rotation = origin.rotation * Quaternion.Euler(0f, spot.yaw, 0f);

        GameObject copy = Instantiate(model.gameObject, holder.transform, false);
        LoadTimer.Mark("ハブに立つ子のモデル " + unit.name + " を作った");
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        // The copy loses the prefab root, so that root's scale is folded into the copy's own.
        copy.transform.localScale = Vector3.Scale(model.localScale, prefab.transform.localScale);
        CharacterLook.FixShadeColor(copy);
        HideWeapons(copy);
        // Runs after HideWeapons, and only active renderers are passed, so hidden sockets do not
        // enlarge the bounds.
        FitHeight(holder.transform, copy.transform, copy.GetComponentsInChildren<Renderer>(false));

        CastMember member = new CastMember
        {
            Unit = unit,
            Root = holder,
            Vrm = copy.GetComponentInChildren<Vrm10Instance>(true),
        };

        Animator animator = copy.GetComponentInChildren<Animator>(true);
        if (animator != null && animator.isHuman)
        {
            member.Head = animator.GetBoneTransform(HumanBodyBones.Head);
        }

        // The graph is invalid when no idle clip or valid avatar exists; callers check IsValid
        // before using it.
        member.Graph = PlayIdle(copy, animator, walkClip, out member.Mixer);
        CalmSprings(copy);
        AddFillLight(holder.transform, spot.fillLight);
        return member;
    }

    /// <summary>
    /// Deactivates every transform named GunSocket, including ones already inactive.
    /// </summary>
    private static void HideWeapons(GameObject model)
    {
        Transform[] all = model.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].name == GunSocketName)
            {
                all[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>足もとを床に合わせ、表示の高さにそろえる。</summary>
    private void FitHeight(Transform holder, Transform model, Renderer[] renderers)
    {
        if (renderers.Length == 0)
        {
            return;
        }

        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(renderers[i].bounds);
        }
        if (bounds.size.y <= 0.01f)
        {
            return;
        }

        float surfaceY = bounds.min.y - holder.position.y;
        model.localPosition = new Vector3(0f, -surfaceY, 0f);
        holder.localScale = Vector3.one * (data.DisplayHeight / bounds.size.y);
    }

    /// <summary>
    /// 待機クリップを再生する。歩きクリップがあれば、待機と歩きをミキサーでブレンドする。
    /// </summary>
    private PlayableGraph PlayIdle(GameObject model, Animator animator, AnimationClip walkClip, out AnimationMixerPlayable mixer)
    {
        mixer = default(AnimationMixerPlayable);
        AnimationClip clip = data.StoryCatalog != null ? data.StoryCatalog.TalkIdleClip : null;
        // Without an idle clip, an animator or a valid avatar, returns a default graph and leaves
        // the mixer invalid.
        if (clip == null || animator == null || animator.avatar == null || !animator.avatar.isValid)
        {
            return default(PlayableGraph);
        }

        // Removing the controller lets the graph alone drive the pose. Root motion is off so only
        // StepWalk moves the holder. AlwaysAnimate keeps the animation running off screen.
        animator.runtimeAnimatorController = null;
        animator.applyRootMotion = false;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

        PlayableGraph graph = PlayableGraph.Create("HomeCastIdle_" + model.name);
        // Unscaled time, matching the unscaled deltas in Update, so pausing the game does not
        // freeze the hub.
        graph.SetTimeUpdateMode(DirectorUpdateMode.UnscaledGameTime);
        AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "Idle", animator);
        AnimationClipPlayable playable = AnimationClipPlayable.Create(graph, clip);
        playable.SetApplyFootIK(true);
        playable.SetSpeed(data.StoryCatalog.TalkIdleSpeed);
        // A random start time keeps two members from idling in lockstep.
        playable.SetTime(UnityEngine.Random.Range(0f, clip.length));
        // 歩きクリップがあるときは待機/歩きの二系統ブレンド(最初は歩き)。
        if (walkClip != null)
        {
            AnimationClipPlayable walk = AnimationClipPlayable.Create(graph, walkClip);
            walk.SetApplyFootIK(true);
            mixer = AnimationMixerPlayable.Create(graph, 2);
            graph.Connect(playable, 0, mixer, IdleInput);
            graph.Connect(walk, 0, mixer, WalkInput);
            // Starts fully on the walk clip; StepWalk blends toward idle near the goal.
            mixer.SetInputWeight(IdleInput, 0f);
            mixer.SetInputWeight(WalkInput, 1f);
            output.SetSourcePlayable(mixer);
        }
        else
        {
            output.SetSourcePlayable(playable);
        }
        graph.Play();
        // Applies the first pose at once instead of waiting for the next frame.
        graph.Evaluate(0f);
        return graph;
    }

    /// <summary>
    /// 目標へ向かって歩かせる。着く直前は速さを落として待機へブレンドし、着いたら向きをそろえる。
    /// </summary>
    private void StepWalk(CastMember member, float deltaTime)
    {
        if (member.Root == null)
        {
            member.Walking = false;
            return;
        }
        Transform holder = member.Root.transform;
        Vector3 toGoal = member.WalkGoal - holder.position;
        // Only horizontal distance counts, so the holder keeps its height.
        toGoal.y = 0f;
        float remaining = toGoal.magnitude;
        float walkWeight = Mathf.Clamp01(remaining / data.WalkStopBlend);
        float speed = member.WalkSpeed * Mathf.Lerp(WalkSlowest, 1f, walkWeight) * deltaTime;
        // Arrives when this frame's step would reach or pass the goal. Snaps X/Z, keeps Y, applies
        // the end rotation and switches fully to idle.
        if (remaining <= speed || remaining < 0.001f)
        {
            holder.SetPositionAndRotation(
                new Vector3(member.WalkGoal.x, holder.position.y, member.WalkGoal.z),
                member.WalkEndRotation);
            SetWalkWeight(member, 0f);
            member.Walking = false;
            return;
        }
        holder.position += toGoal / remaining * speed;
        Quaternion face = Quaternion.LookRotation(toGoal / remaining, Vector3.up);
        // Far away, the member faces the direction of travel; within the stop blend, it turns
        // toward the end rotation.
        holder.rotation = Quaternion.Slerp(member.WalkEndRotation, face, walkWeight);
        SetWalkWeight(member, walkWeight);
    }

    private static void SetWalkWeight(CastMember member, float walk)
    {
        // Idle and walk weights always sum to 1.
        if (member.Mixer.IsValid())
        {
            member.Mixer.SetInputWeight(IdleInput, 1f - walk);
            member.Mixer.SetInputWeight(WalkInput, walk);
        }
    }

    /// <summary>歩きクリップの速さ(m/秒)。範囲外なら設定の値を使う。</summary>
    private float MeasureWalkSpeed(CastMember member, AnimationClip walkClip)
    {
        Animator animator = member.Root.GetComponentInChildren<Animator>(true);
        float humanScale = animator != null && animator.isHuman ? animator.humanScale : 1f;
        float inLocalUnits = walkClip.averageSpeed.magnitude * humanScale * member.Root.transform.lossyScale.y;
        return inLocalUnits >= WalkSpeedMin && inLocalUnits <= WalkSpeedMax ? inLocalUnits : data.WalkFallbackSpeed;
    }

    /// <summary>立ち話のあいだ、揺れものの抵抗と硬さを上げて揺れを抑える。</summary>
    private void CalmSprings(GameObject model)
    {
        StoryCatalog catalog = data.StoryCatalog;
        if (catalog == null)
        {
            return;
        }

        float dragMin = Mathf.Clamp01(catalog.TalkSpringDragMin);
        float dragScale = Mathf.Max(1f, catalog.TalkSpringDragScale);
        float dragMax = Mathf.Clamp01(catalog.TalkSpringDragMax);
        float stiffnessScale = Mathf.Max(1f, catalog.TalkSpringStiffnessScale);
        foreach (VRM10SpringBoneJoint joint in model.GetComponentsInChildren<VRM10SpringBoneJoint>(true))
        {
            float drag = Mathf.Min(Mathf.Max(joint.m_dragForce * dragScale, dragMin), dragMax);
            joint.m_dragForce = Mathf.Max(joint.m_dragForce, drag);
            joint.m_stiffnessForce = joint.m_stiffnessForce * stiffnessScale;
        }
    }

    /// <summary>
    /// <paramref name="settleTime"/> 秒ぶん、VRMの物理揺れを進めて落ち着かせる。
    /// Vrmが無い子には触れない。
    /// </summary>
    private static void SettleSprings(CastMember member, float settleTime)
    {
        if (!Application.isPlaying || member.Vrm == null || member.Vrm.Runtime == null || member.Vrm.Runtime.SpringBone == null)
        {
            return;
        }
        IVrm10SpringBoneRuntime springBone = member.Vrm.Runtime.SpringBone;
        springBone.RestoreInitialTransform();
        int steps = Mathf.CeilToInt(Mathf.Max(0f, settleTime) / SettleStep);
        for (int i = 0; i < steps; i++)
        {
            springBone.Process(SettleStep);
        }
    }

    private Transform CreateLookPoint(Transform holder, Vector3 localPoint)
    {
        Transform target = new GameObject("LookPoint").transform;
        // Parented to the holder, so the point is destroyed with the member.
        target.SetParent(holder, true);
        target.position = origin.TransformPoint(localPoint);
        return target;
    }

    /// <summary>
    /// 子の前に置く補助光。強さが 0 以下なら置かない。
    /// </summary>
    private void AddFillLight(Transform holder, float scale)
    {
        if (data.FillLightIntensity * scale <= 0f)
        {
            return;
        }

        GameObject go = new GameObject("FillLight");
        go.transform.SetParent(holder, true);
        go.transform.position = holder.position + holder.forward * FillLightForward + Vector3.up * FillLightHeight;
        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.intensity = data.FillLightIntensity * scale;
        light.range = data.FillLightRange;
        light.color = data.FillLightColor;
        light.shadows = LightShadows.None;
    }

    private void Clear()
    {
        foreach (CastMember member in members)
        {
            if (member.Graph.IsValid())
            {
                // Graphs are not owned by GameObjects, so they must be destroyed explicitly.
                member.Graph.Destroy();
            }
            if (member.Root != null)
            {
                // Outside play mode, deferred Destroy is unavailable, so DestroyImmediate is used.
                if (Application.isPlaying)
                {
                    Destroy(member.Root);
                }
                else
                {
                    DestroyImmediate(member.Root);
                }
            }
        }
        members.Clear();
        memberUnits.Clear();
        SetRoomLightsDimmed(false);
    }

    /// <summary>迫りの間だけ、設定に名前を書いたほかの照明を落とす。</summary>
    private void SetRoomLightsDimmed(bool dim)
    {
        if (dim == lightsDimmed || data == null || origin == null)
        {
            return;
        }
        if (!dimLightsFound)
        {
            dimLightsFound = true;
            IReadOnlyList<string> names = data.CloseUpDimLightNames;
            Light[] all = origin.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < all.Length; i++)
            {
                for (int j = 0; j < names.Count; j++)
                {
                    if (all[i].name == names[j])
                    {
                        dimLights.Add(all[i]);
                        dimLightIntensities.Add(all[i].intensity);
                        break;
                    }
                }
            }
        }
        lightsDimmed = dim;
        float scale = dim ? data.CloseUpRoomLightScale : 1f;
        for (int i = 0; i < dimLights.Count; i++)
        {
            if (dimLights[i] != null)
            {
                dimLights[i].intensity = dimLightIntensities[i] * scale;
            }
        }
    }

    /// <summary>
    /// Clearing here also destroys graphs and restores dimmed lights when this component goes away.
    /// </summary>
    private void OnDestroy()
    {
        Clear();
    }

    /// <summary>
    /// The order must match FaceKeys index by index; Neutral is absent, so it has no weight of its
    /// own.
    /// </summary>
    private static readonly FinisherFace[] Faces =
    {
        FinisherFace.Happy,
        FinisherFace.Angry,
        FinisherFace.Sad,
        FinisherFace.Relaxed,
        FinisherFace.Surprised,
    };

    private static readonly ExpressionKey[] FaceKeys =
    {
        ExpressionKey.CreateFromPreset(ExpressionPreset.happy),
        ExpressionKey.CreateFromPreset(ExpressionPreset.angry),
        ExpressionKey.CreateFromPreset(ExpressionPreset.sad),
        ExpressionKey.CreateFromPreset(ExpressionPreset.relaxed),
        ExpressionKey.CreateFromPreset(ExpressionPreset.surprised),
    };

    /// <summary>
    /// The "aa" preset drives the mouth opening while talking.
    /// </summary>
    private static readonly ExpressionKey MouthKey = ExpressionKey.CreateFromPreset(ExpressionPreset.aa);
}
