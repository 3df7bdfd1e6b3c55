/*
 * Plays a finisher cutscene by cloning the enemy and ally character models under this object and
 * driving each with one animation clip. Face, blend-shape, tear, gaze and blush players and
 * one-shot voices are layered on the same elapsed time. Begin, BeginTest and BeginExternal all
 * lead into BeginAt, which places the object, builds the tracks and voice cues, and poses the
 * start. In its own mode Update advances elapsed by frame time and evaluates a manually updated
 * PlayableGraph; in the external mode a caller drives time through Seek and clips are sampled
 * directly. Cleanup runs once, from Finish or OnDestroy, and it restores the hidden fallen body,
 * stops voices and raises Finished.
 */
using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

public class FinisherPlayback : MonoBehaviour
{
    private const string ModelRootName = "ModelRoot";
    private const string GunSocketName = "GunSocket";
    /// <summary>
    /// Shared small threshold with two uses: the squared-length test for a usable facing direction,
    /// and the gap kept below a non-looping clip's end so its last frame is held.
    /// </summary>
    private const float EndEpsilon = 0.0001f;

    /// <summary>
    /// One animated actor. StartDelay shifts when its clip starts on the shared clock, and Speed
    /// scales clip time after that. IsActive stays false when the definition has no clip for that
    /// side.
    /// </summary>
    private struct Track
    {
        public bool IsActive;
        public AnimationClipPlayable Playable;
        public AnimationClip Clip;
        public GameObject Target;
        public GameObject Model;
        public float StartDelay;
        public float Speed;
    }

    /// <summary>
    /// A single voice line that fires once when elapsed reaches Delay. IsPlayed is cleared on an
    /// in-place restart or a backward Seek so the line can fire again.
    /// </summary>
    private struct VoiceCue
    {
        public bool IsActive;
        public bool IsPlayed;
        public AudioClip Clip;
        public float Delay;
        public float Volume;
        public float Pitch;
        public Vector3 Position;
    }

    /// <summary>
    /// Raised at most once, from Cleanup, and all handlers are dropped afterwards.
    /// </summary>
    public event Action<FinisherPlayback> Finished;

    private FinisherDefinition definition;
    private Unit fallen;
    /// <summary>
    /// Time on the finisher's own timeline; it feeds clip times, face players and voice delays.
    /// </summary>
    private float elapsed;
    private float duration;
    private bool isFinished;
    private bool loopInPlace;
    private bool paused;
    private float holdLeft;
    /// <summary>
    /// activeAge counts unpaused frame time against safetyLimit, which is duration plus the extra
    /// time given at start.
    /// </summary>
    private float activeAge;
    private float safetyLimit;
    private Transform enemyRoot;
    private Transform allyRoot;
    private Vector3 enemyStartPosition;
    private Quaternion enemyStartRotation;
    private Vector3 allyStartPosition;
    private Quaternion allyStartRotation;
    /// <summary>
    /// True when the fallen unit reports that it leaves a body; Update then ends the finisher as
    /// soon as that unit is destroyed.
    /// </summary>
    private bool fallenLeavesBody;
    private PlayableGraph graph;
    private Track enemyTrack;
    private Track allyTrack;
    private VoiceCue enemyVoice;
    private VoiceCue allyVoice;
    private FinisherVoiceSequencer allyVoiceSteps;
    private Vector3 enemyVoicePosition;
    private Vector3 allyVoicePosition;
    private bool hasVoicePositions;
    private FinisherFacePlayer enemyFace;
    private FinisherFacePlayer allyFace;
    private FinisherBlendShapePlayer allyShapes;
    private FinisherTearPlayer allyTears;
    private BondGazePlayer allyGaze;
    private BondBlushPlayer allyBlush;
    /// <summary>
    /// Holds only the fallen body's renderers that this object turned off, so restoring never
    /// enables ones that were already hidden.
    /// </summary>
    private Renderer[] hiddenRenderers;
    /// <summary>
    /// Set only by BeginExternal, before BeginAt runs, so BeginAt and TryCreateTrack skip the graph
    /// and sample clips directly.
    /// </summary>
    private bool externalClock;
    private Action<AudioClip, float, float> voiceSink;
    /// <summary>
    /// Hold length that is reloaded into holdLeft on each in-place restart.
    /// </summary>
    private float holdTime;
    private Animator enemyAnimator;
    private Animator allyAnimator;

    /// <summary>
    /// With looping on, the final pose is held for holdSeconds (a negative value becomes 0) and
    /// then the whole finisher replays. The safety limit in Update no longer ends it.
    /// </summary>
    public void SetLoopInPlace(bool value, float holdSeconds)
    {
        loopInPlace = value;
        holdLeft = Mathf.Max(0f, holdSeconds);
        holdTime = holdLeft;
    }

    public bool Paused
    {
        get { return paused; }
        set { paused = value; }
    }

    public string DefinitionId
    {
        get { return definition != null ? definition.Id : string.Empty; }
    }

    public Transform EnemyModel
    {
        get { return enemyAnimator != null ? enemyAnimator.transform : null; }
    }

    public Transform EnemyHead
    {
        get { return GetBone(enemyAnimator, HumanBodyBones.Head); }
    }

    public Transform AllyHead
    {
        get { return GetBone(allyAnimator, HumanBodyBones.Head); }
    }

    // モデルをどう向ければ顔が前を向くかを、いまの姿勢から計算する。
    public Quaternion EnemyFaceRotation
    {
        get { return FaceRotation(enemyAnimator, enemyHeadToFace); }
    }

    public Quaternion AllyFaceRotation
    {
        get { return FaceRotation(allyAnimator, allyHeadToFace); }
    }

    /// <summary>
    /// Uses the offset measured at spawn: head rotation times head-to-face gives the model rotation
    /// that would put the face forward for the current head pose. Without a head bone it falls back
    /// to this object's rotation.
    /// </summary>
    private Quaternion FaceRotation(Animator animator, Quaternion headToFace)
    {
        Transform head = GetBone(animator, HumanBodyBones.Head);
        return head != null ? head.rotation * headToFace : transform.rotation;
    }

    // 頭がどちらを向いていても、顔が前に出る回転を求めておく。頭の前向きが
    // モデルの前向きと同じとは限らないので、実際に測る。
    private static Quaternion MeasureHeadToFace(Animator animator)
    {
        // Measured on the freshly cloned model before any clip drives it. Example: a head yawed 90
        // degrees on a model at identity gives an offset of -90, so a head later at 90 yields
        // identity.
        Transform head = GetBone(animator, HumanBodyBones.Head);
        return head != null
            ? Quaternion.Inverse(head.rotation) * animator.transform.rotation
            : Quaternion.identity;
    }

    /// <summary>
    /// Identity until TryCreateTrack measures them, so a face rotation read before that point
    /// equals the head rotation.
    /// </summary>
    private Quaternion enemyHeadToFace = Quaternion.identity;
    private Quaternion allyHeadToFace = Quaternion.identity;

    public Transform AllyFocus
    {
        get
        {
            // Returns null when the ally has no usable avatar or has neither bone.
            Transform chest = GetBone(allyAnimator, HumanBodyBones.Chest);
            return chest != null ? chest : GetBone(allyAnimator, HumanBodyBones.Hips);
        }
    }

    // 2 つの体の間。どちらも無いときは役者の立ち位置を返す。
    public bool TryGetPairCenter(out Vector3 center)
    {
        // Each existing actor adds its hips, or its root if there is no hips bone. Example: hips
        // at (0,0,0) and (2,0,0) give (1,0,0). With one actor, its point is returned and the
        // result is true.
        Vector3 sum = Vector3.zero;
        int count = 0;
        AddPoint(allyAnimator, ref sum, ref count);
        AddPoint(enemyAnimator, ref sum, ref count);
        center = count > 0 ? sum / count : transform.position;
        return count > 0;
    }

    private static void AddPoint(Animator animator, ref Vector3 sum, ref int count)
    {
        if (animator == null)
        {
            return;
        }
        Transform hips = GetBone(animator, HumanBodyBones.Hips);
        sum += hips != null ? hips.position : animator.transform.position;
        count++;
    }

    public Vector3 AnchorPosition
    {
        get { return transform.position; }
    }

    private static Transform GetBone(Animator animator, HumanBodyBones bone)
    {
        // Any actor without a valid avatar yields null here, so callers only need a null check.
        if (animator == null || animator.avatar == null || !animator.avatar.isValid)
        {
            return null;
        }
        return animator.GetBoneTransform(bone);
    }

    public bool Begin(FinisherDefinition finisher, Unit killer, Unit fallenAlly, float safetyExtraTime)
    {
        if (finisher == null || fallenAlly == null)
        {
            Debug.LogWarning("[フィニッシャー] 演出か、倒れた味方が空なので、再生しません。", this);
            return false;
        }
        // The actors face the killer across the ground plane. With no killer, or a killer on the
        // same spot, the fallen unit's forward is used instead.
        Vector3 position = fallenAlly.transform.position;
        Vector3 direction = killer != null ? killer.transform.position - position : Vector3.zero;
        direction.y = 0f;
        if (direction.sqrMagnitude < EndEpsilon)
        {
            direction = fallenAlly.transform.forward;
        }
        // A character fixed by the definition wins over the killer's data and the fallen unit's
        // own data.
        UnitData enemyData = finisher.Enemy != null ? finisher.Enemy : (killer != null ? killer.Data : null);
        UnitData allyData = finisher.Ally != null ? finisher.Ally : fallenAlly.Data;
        return BeginAt(finisher, position, direction, enemyData, allyData, fallenAlly, safetyExtraTime);
    }

    // 走っている戦闘に関わらず、指定した位置・向きで演出だけを見る。確認専用で、
    // 倒れた仲間は生成しない。味方も戦場とは切り離し、倒れる前提なしで立たせる。
    public bool BeginTest(FinisherDefinition finisher, Vector3 position, Vector3 forward, UnitData enemyData, UnitData allyData, float safetyExtraTime, int allyOutfitIndex = -1, int enemyOutfitIndex = -1)
    {
        if (finisher == null)
        {
            Debug.LogWarning("[フィニッシャー] テスト再生する演出が空です。", this);
            return false;
        }
        // Runs with no fallen body, so nothing is hidden and no timed destroy is scheduled. Unless
        // looping in place, ending is left to the safety limit in Update.
        UnitData enemy = finisher.Enemy != null ? finisher.Enemy : enemyData;
        UnitData ally = finisher.Ally != null ? finisher.Ally : allyData;
        return BeginAt(finisher, position, forward, enemy, ally, null, safetyExtraTime, allyOutfitIndex, enemyOutfitIndex);
    }

    // シーンに呼ばれて進む再生。実時間を足さず、Seek で渡された時刻で動く。
    public bool BeginExternal(FinisherDefinition finisher, UnitData enemyData, UnitData allyData, Action<AudioClip, float, float> onVoice, int allyOutfitIndex = -1)
    {
        if (finisher == null)
        {
            Debug.LogWarning("[フィニッシャー] エンドの場面で流す演出が空です。", this);
            return false;
        }
        // Must be set before BeginAt, which reads it to skip the graph and choose direct sampling.
        externalClock = true;
        voiceSink = onVoice;
        UnitData enemy = finisher.Enemy != null ? finisher.Enemy : enemyData;
        UnitData ally = finisher.Ally != null ? finisher.Ally : allyData;
        // Placed at this object's current pose with zero extra safety time; Update never checks
        // the safety limit in this mode.
        if (!BeginAt(finisher, transform.position, transform.forward, enemy, ally, null, 0, allyOutfitIndex))
        {
            return false;
        }
        // The sequencer is created inside BeginAt, so the sink can only be attached afterwards.
        if (allyVoiceSteps != null)
        {
            allyVoiceSteps.SetSink(onVoice);
        }
        return true;
    }

    public void Seek(float time, bool playVoices)
    {
        if (!externalClock || isFinished)
        {
            return;
        }
        // Times past the end wrap instead of finishing. Example: duration 5 and time 12 give 2.
        // The duration check keeps the modulo away from zero.
        float value = Mathf.Max(0f, time);
        if (duration > 0f && value >= duration)
        {
            // 物語が決めた時刻がそのまま続くので、終わったといっても止めない。
            value %= duration;
        }
        // Moving backwards, including after a wrap, re-arms the single voices so they fire again
        // once their delay is passed.
        if (value < elapsed)
        {
            enemyVoice.IsPlayed = false;
            allyVoice.IsPlayed = false;
        }
        elapsed = value;
        // With playVoices false, pose and face still follow the time, but no voice is sent.
        if (playVoices)
        {
            UpdateVoice(ref enemyVoice);
            UpdateVoice(ref allyVoice);
            if (allyVoiceSteps != null)
            {
                allyVoiceSteps.Update(elapsed);
            }
        }
        ApplyTime();
    }

    // 気持ちのシーンが表情を置けるのは役者だけで、顔の部品はこの再生が持つ。
    // 顔の部品を持たないときは使わず、役者の硬い置き方をそのまま通す。
    public bool SetAllyFaceOverride(FinisherFace first, float firstWeight, FinisherFace second, float secondWeight, float strength)
    {
        if (allyFace == null)
        {
            return false;
        }
        allyFace.SetOverride(first, firstWeight, second, secondWeight, strength);
        return true;
    }

    public void SetVisible(bool visible)
    {
        SetModelActive(enemyTrack, visible);
        SetModelActive(allyTrack, visible);
    }

    /// <summary>
    /// Toggles only when the state differs, and ignores a side that has no actor.
    /// </summary>
    private static void SetModelActive(Track track, bool visible)
    {
        if (track.IsActive && track.Model != null && track.Model.activeSelf != visible)
        {
            track.Model.SetActive(visible);
        }
    }

    private bool BeginAt(FinisherDefinition finisher, Vector3 position, Vector3 forward, UnitData enemyData, UnitData allyData, Unit fallenBody, float safetyExtraTime, int allyOutfitIndex = -1, int enemyOutfitIndex = -1)
    {
        // Shared setup for every start; each caller has already resolved the character data.
        // Returns false if the definition is not playable or if either actor cannot be built.
        definition = finisher;
        fallen = fallenBody;
        fallenLeavesBody = fallen != null && fallen.LeavesBody;
        string reason;
        if (!definition.IsPlayable(out reason))
        {
            Debug.LogWarning("[フィニッシャー] 演出「" + definition.Id + "」は再生できません:" + reason, this);
            return false;
        }
        duration = definition.GetDuration();
        // Forward is flattened and falls back to world forward when too short, so LookRotation
        // gets a level, non-zero direction.
        forward.y = 0f;
        if (forward.sqrMagnitude < EndEpsilon)
        {
            forward = Vector3.forward;
        }
        transform.SetPositionAndRotation(position, Quaternion.LookRotation(forward.normalized));

        if (!externalClock)
        {
            // In manual update mode the graph advances only on Evaluate. Update sets clip times
            // itself and evaluates with zero delta, so those times alone decide the pose.
            graph = PlayableGraph.Create("Finisher_" + definition.Id);
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
        }
        // The enemy is built before the ally so that enemyAnimator is already set when the ally's
        // gaze player is created.
        if (definition.EnemyClip != null && !TryCreateTrack(enemyData, definition.EnemyClip, definition.EnemyOffset, definition.EnemyYaw, definition.EnemyStartDelay, definition.EnemySpeed, "敵", ChoosePrefab(enemyData, enemyOutfitIndex, definition.EnemyOutfitMode, definition.EnemyOutfit), out enemyTrack))
        {
            return false;
        }
        if (definition.AllyClip != null && !TryCreateTrack(allyData, definition.AllyClip, definition.AllyOffset, definition.AllyYaw, definition.AllyStartDelay, definition.AllySpeed, "味方", ChoosePrefab(allyData, allyOutfitIndex, definition.AllyOutfitMode, definition.AllyOutfit), out allyTrack))
        {
            return false;
        }

        // Voice positions are world points of the offsets at the placed pose. They are kept for
        // the stop requests in StopVoices.
        enemyVoicePosition = transform.TransformPoint(definition.EnemyOffset);
        allyVoicePosition = transform.TransformPoint(definition.AllyOffset);
        hasVoicePositions = true;
        enemyVoice = CreateVoiceCue(definition.EnemyVoices, definition.EnemyVoiceDelay, definition.EnemyVoiceVolume, definition.EnemyOffset);
        allyVoice = CreateVoiceCue(definition.AllyVoices, definition.AllyVoiceDelay, definition.AllyVoiceVolume, definition.AllyOffset);
        // The voice set's pitch replaces the default of 1 only for the ally, and only when the
        // definition asks for it.
        if (definition.AllyUseVoiceSetPitch && allyData != null && allyData.VoiceSet != null)
        {
            allyVoice.Pitch = allyData.VoiceSet.Pitch;
        }
        // A sequence of ally steps takes the ally's pitch, or 1 when that pitch is not positive.
        allyVoiceSteps = FinisherVoiceSequencer.Create(definition.AllyVoiceSteps, definition.AllyVoiceVolume, allyVoice.Pitch > 0f ? allyVoice.Pitch : 1f, definition.AllyVoiceStepGap, transform.TransformPoint(definition.AllyOffset));
        if (allyVoiceSteps != null)
        {
            // 声は 1 本ずつ続けて言わせるので、案内の声が重ならないよう先に置いておく。
            allyVoice.IsActive = false;
        }

        // The fallen body is hidden only when a cloned ally stands in for it.
        if (allyTrack.IsActive && fallen != null)
        {
            HideFallenBody();
        }
        if (!externalClock)
        {
            // 開始前でも、0 秒の姿勢を 1 回評価しておく。
            ApplyTime();
            graph.Evaluate(0f);
        }

        // Only a run started with a fallen unit gets a timed destroy at the safety limit.
        safetyLimit = duration + safetyExtraTime;
        if (fallenBody != null)
        {
            Destroy(gameObject, safetyLimit);
        }
        // Roots and their start pose are captured only after the start has been posed.
        enemyRoot = enemyAnimator != null ? enemyAnimator.transform : null;
        allyRoot = allyAnimator != null ? allyAnimator.transform : null;
        RememberStartPose();
        if (externalClock)
        {
            // In the external mode the first pose is applied only after the start pose is
            // remembered, because ApplyTime resets the roots to that pose.
            ApplyTime();
        }
        return true;
    }

    private void Update()
    {
        if (isFinished || externalClock)
        {
            return;
        }
        // Checked before the pause, so a fallen unit destroyed while paused still ends the
        // finisher at once. Unity's null check is true for a destroyed unit.
        if (fallenLeavesBody && fallen == null)
        {
            Finish();
            return;
        }
        if (paused)
        {
            return;
        }
        try
        {
            activeAge += Time.deltaTime;
            // Applies only while no fallen unit is alive, which covers test runs and a fallen unit
            // that has since been destroyed, and never while looping in place.
            if (!loopInPlace && fallen == null && activeAge >= safetyLimit)
            {
                Finish();
                return;
            }
            elapsed += Time.deltaTime;
            UpdateVoice(ref enemyVoice);
            UpdateVoice(ref allyVoice);
            // Steps are no longer fed once the end is reached, so none start during the hold.
            if (allyVoiceSteps != null && elapsed < duration)
            {
                allyVoiceSteps.Update(elapsed);
            }
            // At the end a non-looping run finishes. A looping run keeps posing the final frame,
            // with non-looping clips clamped just short of their end, and counts down the hold
            // before it restarts.
            if (elapsed >= duration)
            {
                if (loopInPlace)
                {
                    holdLeft -= Time.deltaTime;
                    if (holdLeft <= 0f)
                    {
                        RestartInPlace();
                    }
                    ApplyTime();
                    graph.Evaluate(0f);
                    return;
                }
                Finish();
                return;
            }
            ApplyTime();
            graph.Evaluate(0f);
        }
        catch (Exception ex)
        {
            // Any error during playback ends the finisher through the usual cleanup instead of
            // repeating every frame.
            Debug.LogWarning("[フィニッシャー] 演出「" + DefinitionId + "」の再生中にエラーが出たので、演出をやめます:" + ex, this);
            Finish();
        }
    }

    private void RememberStartPose()
    {
        if (enemyRoot != null)
        {
            enemyStartPosition = enemyRoot.localPosition;
            enemyStartRotation = enemyRoot.localRotation;
        }
        if (allyRoot != null)
        {
            allyStartPosition = allyRoot.localPosition;
            allyStartRotation = allyRoot.localRotation;
        }
    }

    // 同じ向き・同じ声で最初から見せ直す。見られる姿を途中で飛ばさない。
    private void RestartInPlace()
    {
        // Timers, hold and voice flags are reset, and the actor roots go back to their remembered
        // start pose, because root motion can move them during a pass.
        elapsed = 0f;
        activeAge = 0f;
        holdLeft = holdTime;
        enemyVoice.IsPlayed = false;
        allyVoice.IsPlayed = false;
        if (enemyRoot != null)
        {
            enemyRoot.SetLocalPositionAndRotation(enemyStartPosition, enemyStartRotation);
        }
        if (allyRoot != null)
        {
            allyRoot.SetLocalPositionAndRotation(allyStartPosition, allyStartRotation);
        }
    }

    private void OnDestroy()
    {
        // Covers destruction from outside, such as the timed destroy, so that cleanup still runs.
        Cleanup();
    }

    private void Finish()
    {
        if (isFinished)
        {
            return;
        }
        // Cleanup runs before Destroy so Finished is raised while this object is still alive. The
        // later OnDestroy call then stops at the isFinished check.
        Cleanup();
        Destroy(gameObject);
    }

    private void Cleanup()
    {
        // The isFinished flag makes Cleanup run at most once across Finish and OnDestroy.
        if (isFinished)
        {
            return;
        }
        isFinished = true;
        // No graph is created in the external mode, so the graph is destroyed only if it is valid.
        if (graph.IsValid())
        {
            graph.Destroy();
        }
        RestoreFallenBody();
        StopVoices();
        if (Finished != null)
        {
            Finished(this);
            // Handlers are dropped after one raise.
            Finished = null;
        }
    }

    private bool TryCreateTrack(UnitData unit, AnimationClip clip, Vector3 offset, float yaw, float startDelay, float speed, string label, Unit outfitPrefab, out Track track)
    {
        // Clones only the model root of the chosen prefab under this object and strips it down for
        // playback. It records the animator and face players for its side and, outside the
        // external mode, wires one clip into the graph.
        track = new Track();
        if (unit == null || !unit.HasModel || outfitPrefab == null)
        {
            Debug.LogWarning("[フィニッシャー] 演出「" + DefinitionId + "」:" + label + "のキャラクターかプレハブが未設定なので、再生しません。", this);
            return false;
        }
        // 自分の 3D モデルだけを取り出す。服には、銃やフック線などを置いた補助の
        // 小物があることがあり、それを入れると演出に銃が出てしまうため。
        Transform sourceModel = outfitPrefab.transform.Find(ModelRootName);
        if (sourceModel == null)
        {
            Debug.LogWarning("[フィニッシャー] 演出「" + DefinitionId + "」:" + outfitPrefab.name + " の中に「" + ModelRootName + "」が無いので、再生しません。", this);
            return false;
        }
        GameObject actorObject = Instantiate(sourceModel.gameObject, transform, false);
        actorObject.name = label + "_" + unit.Id;
        actorObject.transform.localPosition = offset;
        actorObject.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        // The clone leaves the prefab root behind, so both scales are multiplied. Example: a
        // prefab root of 2 and a model root of 0.5 give 1.
        actorObject.transform.localScale = Vector3.Scale(sourceModel.localScale, outfitPrefab.transform.localScale);
        CharacterLook.FixShadeColor(actorObject);
        // Colliders are turned off so the actors do not collide with anything in the scene.
        Collider[] colliders = actorObject.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            colliders[i].enabled = false;
        }
        // 演出では素手にする。戦闘に出る姿は差し替えない。
        if (definition.HideWeapons)
        {
            HideWeapons(actorObject);
        }
        // 画面の外でも止まらずに動く。
        SkinnedMeshRenderer[] actorRenderers = actorObject.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < actorRenderers.Length; i++)
        {
            actorRenderers[i].updateWhenOffscreen = true;
        }

        Animator actorAnimator = actorObject.GetComponentInChildren<Animator>();
        if (actorAnimator == null || actorAnimator.avatar == null || !actorAnimator.avatar.isValid)
        {
            Debug.LogWarning("[フィニッシャー] 演出「" + DefinitionId + "」:" + unit.name + " のモデルに、使える Animator か Avatar が無いので、再生しません。", this);
            Destroy(actorObject);
            return false;
        }
        // The label decides the side: the enemy label stores the enemy animator and face, and any
        // other label is treated as the ally and gets the extra face players.
        if (label == "敵")
        {
            enemyAnimator = actorAnimator;
            enemyHeadToFace = MeasureHeadToFace(actorAnimator);
            enemyFace = FinisherFacePlayer.Create(actorObject, definition.EnemyExpressions, definition.EnemyBlink ? definition.BlinkSettings : null, "演出「" + DefinitionId + "」の敵");
        }
        else
        {
            allyAnimator = actorAnimator;
            allyHeadToFace = MeasureHeadToFace(actorAnimator);
            allyFace = FinisherFacePlayer.Create(actorObject, definition.AllyExpressions, definition.AllyBlink ? definition.BlinkSettings : null, "演出「" + DefinitionId + "」の味方");
            allyShapes = FinisherBlendShapePlayer.Create(actorObject, definition.AllyBlendShapes, "演出「" + DefinitionId + "」の味方");
            allyTears = FinisherTearPlayer.Create(actorObject, actorAnimator, definition.AllyTears, definition.AllyTearStartTime, "演出「" + DefinitionId + "」の味方");
            BondFaceSettings bond = definition.BondFace;
            if (bond != null && bond.HasAnything)
            {
                allyFace?.SetLife(bond.SwayAmount, bond.SwayPeriod, bond.LoopBlendTime);
                allyShapes?.SetLife(bond.SwayAmount, bond.SwayPeriod, bond.LoopBlendTime);
                // The gaze player receives the enemy animator, which is null when the definition
                // has no enemy clip.
                allyGaze = BondGazePlayer.Create(actorObject, actorAnimator, enemyAnimator, bond, "演出「" + DefinitionId + "」の味方");
                allyBlush = BondBlushPlayer.Create(actorObject, actorAnimator, bond, "演出「" + DefinitionId + "」の味方");
            }
        }
        // Clearing the controller leaves the clip as the only pose source. Culling is forced so
        // that actors off screen keep animating.
        actorAnimator.runtimeAnimatorController = null;
        actorAnimator.applyRootMotion = definition.ApplyRootMotion;
        actorAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        ModelHealthWatcher.Attach(actorObject, "演出「" + DefinitionId + "」の" + label + " " + unit.name);
        LightingSnapshot.Log("演出「" + DefinitionId + "」の" + label + " " + unit.name, actorObject, Camera.main);
        track = new Track
        {
            IsActive = true,
            Clip = clip,
            StartDelay = startDelay,
            Speed = speed,
            Target = actorAnimator.gameObject,
            Model = actorObject
        };
        // No playable is made in the external mode. Rebind binds the animator to the cloned model,
        // and SetTrackTime samples the clip directly.
        if (externalClock)
        {
            actorAnimator.Rebind();
            return true;
        }
        AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, label, actorAnimator);
        AnimationClipPlayable playable = AnimationClipPlayable.Create(graph, clip);
        // Foot IK is applied to this clip's output.
        playable.SetApplyFootIK(true);
        output.SetSourcePlayable(playable);
        track.Playable = playable;
        return true;
    }

    // 武器の部品を探して消す。
    private static void HideWeapons(GameObject model)
    {
        // Every transform with the socket name is deactivated, including nested and inactive ones,
        // so whatever hangs under it disappears.
        Transform[] transforms = model.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            if (transforms[i].name == GunSocketName)
            {
                transforms[i].gameObject.SetActive(false);
            }
        }
    }

    private Unit ChoosePrefab(UnitData unit, int overrideIndex, FinisherOutfitMode mode, OutfitData outfit)
    {
        // Priority order: the unit's finisher-only prefab, then an explicit outfit index of 0 or
        // more, then the definition's outfit mode. A null unit yields null, which TryCreateTrack
        // rejects.
        Unit finisherOnlyModel = unit != null ? unit.FinisherPrefab : null;
        if (finisherOnlyModel != null)
        {
            return finisherOnlyModel;
        }
        if (overrideIndex >= 0 && unit != null)
        {
            return OutfitSelection.GetPrefab(unit, overrideIndex);
        }
        return ResolveOutfitPrefab(unit, mode, outfit);
    }

    // 指定した服が登録されていなければ、いま着ている服に戻す。
    private Unit ResolveOutfitPrefab(UnitData unit, FinisherOutfitMode mode, OutfitData outfit)
    {
        if (unit == null)
        {
            return null;
        }
        switch (mode)
        {
            case FinisherOutfitMode.Standard:
                return OutfitSelection.GetPrefab(unit, 0);
            case FinisherOutfitMode.Specific:
                // A specific outfit is used only when it has a model and is available to this
                // unit. Otherwise the current outfit is used and a warning is logged.
                if (outfit != null && outfit.HasModel && OutfitSelection.IsAvailable(unit, outfit))
                {
                    return outfit.Prefab;
                }
                Debug.LogWarning("[フィニッシャー] 演出「" + DefinitionId + "」:指定した服が " + unit.name + " の Outfits に無いので、選んでいる服を使います。", this);
                return unit.GetSelectedPrefab();
            default:
                return unit.GetSelectedPrefab();
        }
    }

    private VoiceCue CreateVoiceCue(AudioClip[] clips, float delay, float volume, Vector3 localOffset)
    {
        // Picks one non-null clip with equal chance. With no usable clip, the cue stays inactive
        // and never fires.
        var cue = new VoiceCue();
        if (clips == null || clips.Length == 0)
        {
            return cue;
        }
        int count = 0;
        for (int i = 0; i < clips.Length; i++)
        {
            if (clips[i] != null)
            {
                count++;
            }
        }
        if (count == 0)
        {
            return cue;
        }
        // Integer Range excludes its upper bound, so selected runs from 0 to count-1 over the
        // non-null clips only. Example: [a, null, b] gives count 2, and selected 1 skips a and
        // lands on b.
        int selected = UnityEngine.Random.Range(0, count);
        for (int i = 0; i < clips.Length; i++)
        {
            if (clips[i] == null)
            {
                continue;
            }
            if (selected-- == 0)
            {
                cue.Clip = clips[i];
                break;
            }
        }
        cue.IsActive = true;
        cue.Delay = delay;
        cue.Volume = volume;
        cue.Pitch = 1f;
        cue.Position = transform.TransformPoint(localOffset);
        return cue;
    }

    private void UpdateVoice(ref VoiceCue cue)
    {
        // Fires once, on the first call where elapsed has reached the delay. A delay at or below 0
        // fires on the first update.
        if (!cue.IsActive || cue.IsPlayed || elapsed < cue.Delay)
        {
            return;
        }
        cue.IsPlayed = true;
        // An external sink gets the clip, the volume and a pitch of 1 if the pitch is not
        // positive. Otherwise a global event carries the world position and the raw pitch.
        if (voiceSink != null)
        {
            voiceSink(cue.Clip, cue.Volume, cue.Pitch > 0f ? cue.Pitch : 1f);
        }
        else
        {
            GameEvents.RaiseFinisherVoiceRequested(cue.Clip, cue.Position, cue.Volume, cue.Pitch);
        }
    }

    private void StopVoices()
    {
        // Nothing is stopped before BeginAt has set the positions, or when voices went to an
        // external sink. Stop requests use the positions the voices were raised at.
        if (!hasVoicePositions || voiceSink != null)
        {
            return;
        }
        GameEvents.RaiseFinisherVoiceStopRequested(enemyVoicePosition);
        GameEvents.RaiseFinisherVoiceStopRequested(allyVoicePosition);
    }

    private void ApplyTime()
    {
        SetTrackTime(enemyTrack);
        SetTrackTime(allyTrack);
        if (externalClock)
        {
            // Direct sampling can move the roots, so they are put back to their start pose before
            // the face players run.
            RestoreRoot(enemyRoot, enemyStartPosition, enemyStartRotation);
            RestoreRoot(allyRoot, allyStartPosition, allyStartRotation);
        }
        // Face players get the shared elapsed time, not the delayed and scaled time of each track.
        if (enemyFace != null) { enemyFace.Apply(elapsed); }
        if (allyFace != null) { allyFace.Apply(elapsed); }
        if (allyShapes != null) { allyShapes.Apply(elapsed); }
        if (allyTears != null) { allyTears.Apply(elapsed); }
        if (allyGaze != null) { allyGaze.Apply(elapsed); }
        if (allyBlush != null) { allyBlush.Apply(elapsed); }
    }

    private void SetTrackTime(Track track)
    {
        if (!track.IsActive)
        {
            return;
        }
        float clipLength = track.Clip.length;
        // Example: elapsed 3, StartDelay 1 and Speed 2 give 4. A 3-second looping clip wraps that
        // to 1, and a non-looping clip holds at 2.9999.
        float targetTime = Mathf.Max(0f, elapsed - track.StartDelay) * track.Speed;
        // A zero-length clip is held at 0, which also keeps the modulo away from zero.
        if (clipLength <= 0f)
        {
            targetTime = 0f;
        }
        else if (definition.LoopClips)
        {
            targetTime %= clipLength;
        }
        else
        {
            targetTime = Mathf.Min(targetTime, Mathf.Max(0f, clipLength - EndEpsilon));
        }
        if (externalClock)
        {
            // Sampling is skipped for an actor that is inactive, for example one hidden through
            // SetVisible.
            if (track.Target != null && track.Target.activeInHierarchy)
            {
                track.Clip.SampleAnimation(track.Target, targetTime);
            }
            return;
        }
        // The graph picks up this time on the next Evaluate.
        track.Playable.SetTime(targetTime);
    }

    private static void RestoreRoot(Transform root, Vector3 position, Quaternion rotation)
    {
        if (root != null)
        {
            root.SetLocalPositionAndRotation(position, rotation);
        }
    }

    private void HideFallenBody()
    {
        // Only renderers on active objects are collected. Enabled ones are packed to the front of
        // the same array as they are turned off, and the array is then trimmed to them.
        Renderer[] renderers = fallen.GetComponentsInChildren<Renderer>(false);
        int count = 0;
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i].enabled)
            {
                renderers[count++] = renderers[i];
                renderers[i].enabled = false;
            }
        }
        Array.Resize(ref renderers, count);
        hiddenRenderers = renderers;
    }

    private void RestoreFallenBody()
    {
        if (hiddenRenderers == null)
        {
            return;
        }
        for (int i = 0; i < hiddenRenderers.Length; i++)
        {
            // Renderers destroyed in the meantime are skipped.
            if (hiddenRenderers[i] != null)
            {
                hiddenRenderers[i].enabled = true;
            }
        }
        hiddenRenderers = null;
    }
}
