/*
 * Builds and drives one two-person scene in the ending film. Spawn picks a girl's slot and takes
 * the forced motion or her motion from the table. It then creates a FinisherPlayback under a new
 * holder object, along with a 2D voice source and, when one exists, a bond-voice sequencer. The
 * caller then seeks the scene each frame through Pose. Pose shows the model, hides the slot's own
 * body, blends the face override, routes voices and moves the camera markers to follow the heads.
 * Hide only toggles visibility, while Despawn destroys the holder, and Pose does nothing until a
 * Spawn has succeeded.
 */
using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// エンドの映像に一緒に映る 2 人の「場面」。<br/>
/// 表(<see cref="EndingSceneTable"/>)から、その子の時に流す演出を選び、
/// 女の子の役と相手役のモデルを作って、演出の時刻に合わせて動かす。<br/>
/// 声は演出の声か、その子の「絆の一言」。<br/>
/// 場面が映っている間は、女の子の役の素体を隠す(<see cref="EndingActorSlot"/>)。
/// </summary>
public class EndingMotionScene : MonoBehaviour
{
    /// <summary>ログの頭に付ける印。</summary>
    private const string LogPrefix = "[エンドの映像:場面]";

    // ----- 設定 -----

    [Tooltip("場面の名前(ログとチェックに使う)")]
    [SerializeField] private string sceneId = "Scene";
    [Tooltip("子ごとに、どの演出を流すかの表")]
    [SerializeField] private EndingSceneTable table;
    [Tooltip("だれの場面か(この役に入った子)。場面の間は、この役のモデルを隠す")]
    [SerializeField] private EndingActorSlot girlSlot;
    [Tooltip("【EX-2】空でなければ、この役たちと girlSlot の中で、好感度がいちばん高い子の場面にする(ハッピーエンドの「その夜」)")]
    [SerializeField] private List<EndingActorSlot> candidateSlots = new List<EndingActorSlot>();
    [Tooltip("演出の相手役が「誰でも」の時に入れる子(フィニッシャーなら ADAM)")]
    [SerializeField] private UnitData defaultPartner;

    [Header("追いかける目印(リグの Markers の下の物。空なら動かさない)")]
    [Tooltip("相手役の目(一人称のカメラの場所)。向きは、相手の頭の向き")]
    [SerializeField] private Transform partnerEyeMarker;
    [Tooltip("その子の顔(カメラが向く先)")]
    [SerializeField] private Transform girlFaceMarker;
    [Tooltip("その子の顔の前(顔の寄りのカメラの場所)。顔の方を向く")]
    [SerializeField] private Transform girlFaceFrontMarker;
    [Tooltip("2人の腰の真ん中(引きのカメラが向く先)")]
    [SerializeField] private Transform centerMarker;
    [Tooltip("【EX-3】2人の真ん中と、その子の顔の間(胸のあたり)。一人称で、上にいる子の体を見る時に向く先。空なら動かさない")]
    [SerializeField] private Transform chestMarker;
    [Header("目印の位置。仮置き")]
    [Tooltip("目の位置:頭の骨から上へ(m)と、前へ(m)")]
    [SerializeField] private float eyeUp = 0.07f;
    /// <summary>
    /// eyeSide, eyeUp and eyeForward form the local offset (right, up, forward) that UpdateMarkers
    /// rotates by the partner's face rotation. With the defaults, the eye marker sits 0.07 m above
    /// and 0.09 m ahead of the head bone.
    /// </summary>
    [SerializeField] private float eyeForward = 0.09f;
    [Tooltip("【EX-2】目の位置:頭の骨から右へ(m)。相手の頭が目の前にある形(向こうを向いて膝に座るなど)で、肩ごしに見るため")]
    [SerializeField] private float eyeSide;
    [Tooltip("顔の目印:頭の骨から上へ(m)")]
    [SerializeField] private float faceUp = 0.06f;
    [Tooltip("顔の前の目印:顔からの距離(m)")]
    [SerializeField, Min(0.1f)] private float faceFrontDistance = 0.65f;

    [Tooltip("場面の始めの表情(捕まった直後)")]
    [SerializeField] private FinisherFace firstFace = FinisherFace.Surprised;
    [SerializeField, Range(0, 1)] private float firstFaceWeight = 0.85f;
    [Tooltip("あとの表情(しばらくたってから)")]
    [SerializeField] private FinisherFace laterFace = FinisherFace.Sad;
    [SerializeField, Range(0, 1)] private float laterFaceWeight = 0.9f;
    [Tooltip("場面が始まってから、あとの表情へ変わり始める秒と、変わりきるまでの秒")]
    [SerializeField, Min(0)] private float laterFaceStart = 6f;
    [SerializeField, Min(0.01f)] private float laterFaceBlend = 3f;

    [Header("【FN-4】気持ちの表情の上書き(演出のデータは変えない。陥落の場面用)")]
    [Tooltip("オンにすると、場面の間のその子の表情(喜び・怒り・悲しみ・安らぎ・驚き・真顔)を、下の表情に置きかえる。口の形と目を閉じる系は演出のまま")]
    [SerializeField] private bool overrideFace;
    [Tooltip("上書きの強さ(1 = 演出の気持ちの表情をすべて置きかえる)")]
    [SerializeField, Range(0, 1)] private float overrideStrength = 1f;
    [Tooltip("【TX-4】空でなければ、場面の子に、服の Id がこれで終わる服を着せる(トゥルーの「その夜」は _skin = 素体)。無い子は選んでいる服のまま")]
    [SerializeField] private string outfitSuffix;

    // ----- 状態 -----

    private GameObject holder;
    private FinisherPlayback playback;
    private AudioSource voiceSource;
    private UnityEngine.Audio.AudioMixerGroup audioOutput;
    private FinisherDefinition motion;
    private Transform partnerHead;

    /// <summary>
    /// True while the scene model is visible. Pose and Hide flip it so that visibility and the
    /// slot's hidden flag change only on transitions.
    /// </summary>
    private bool shown;
    /// <summary>
    /// Slot chosen by the last Spawn. It is cleared on despawn, so ActiveSlot then falls back to
    /// girlSlot.
    /// </summary>
    private EndingActorSlot activeSlot;
    /// <summary>演出が絆の子のとき、その子の「絆の一言」を順に流す。それ以外は null。</summary>
    private FinisherVoiceSequencer bondVoices;

    /// <summary>最後に鳴らした声の、元の大きさ。</summary>
    private float voiceBaseVolume = 1f;
    /// <summary>声の大きさに掛ける比。</summary>
    private float voiceScale = 1f;

    /// <summary>
    /// 空でなければ、この子の役を場面に選ぶ。
    /// </summary>
    public static string ForcedGirlId { get; set; }

    /// <summary>
    /// 空でなければ、表の代わりにこの演出を流す。
    /// </summary>
    public static FinisherDefinition ForcedMotion { get; set; }

    public string SceneId => sceneId;
    public EndingSceneTable Table => table;
    public EndingActorSlot GirlSlot => girlSlot;
    /// <summary>差し替え対象の役の候補(読み取りだけ)。</summary>
    public IReadOnlyList<EndingActorSlot> CandidateSlots => candidateSlots;
    /// <summary>映っている子の役(空なら<see cref="GirlSlot"/>)。</summary>
    public EndingActorSlot ActiveSlot => activeSlot != null ? activeSlot : girlSlot;
    public UnitData DefaultPartner => defaultPartner;
    /// <summary>気持ちの表情の上書きを使うか。</summary>
    public bool OverridesFace => overrideFace;
    /// <summary>始めの気持ちの表情。</summary>
    public FinisherFace FirstFace => firstFace;
    /// <summary>あとの気持ちの表情。</summary>
    public FinisherFace LaterFace => laterFace;
    /// <summary>
    /// True only after a Spawn succeeds and until the next despawn, because a failed Spawn clears
    /// playback again.
    /// </summary>
    public bool HasModel => playback != null;
    public FinisherDefinition Motion => motion;

    /// <summary>
    /// 場面を作らずに設定だけ入れる。
    /// </summary>
    public void Setup(string newSceneId, EndingSceneTable newTable,
        EndingActorSlot newGirlSlot, UnitData newDefaultPartner)
    {
        // Only the fields are stored; a scene that is already spawned keeps its old choices until
        // the next Spawn.
        sceneId = newSceneId;
        table = newTable;
        girlSlot = newGirlSlot;
        defaultPartner = newDefaultPartner;
    }

    public void SetupMarkers(Transform partnerEye, Transform girlFace,
        Transform girlFaceFront, Transform center)
    {
        partnerEyeMarker = partnerEye;
        girlFaceMarker = girlFace;
        girlFaceFrontMarker = girlFaceFront;
        centerMarker = center;
    }

    /// <summary>胸の目印を入れる。</summary>
    public void SetupChestMarker(Transform chest)
    {
        chestMarker = chest;
    }

    /// <summary>気持ちの表情の上書きの設定を入れ、上書きをオンにする。</summary>
    public void SetupFaceOverride(FinisherFace first, float firstWeight,
        FinisherFace later, float laterWeight, float laterStart, float laterBlend, float strength)
    {
        // Calling this always turns the override on. The clamps mirror the inspector's Range and
        // Min limits, so values set from code stay inside them too.
        overrideFace = true;
        firstFace = first;
        firstFaceWeight = Mathf.Clamp01(firstWeight);
        laterFace = later;
        laterFaceWeight = Mathf.Clamp01(laterWeight);
        laterFaceStart = Mathf.Max(0f, laterStart);
        laterFaceBlend = Mathf.Max(0.01f, laterBlend);
        overrideStrength = Mathf.Clamp01(strength);
    }

    /// <summary>場面の子に着せる服を決める(空なら選んでいる服のまま)。</summary>
    public void SetupOutfit(string suffix)
    {
        outfitSuffix = suffix;
    }

    /// <summary>差し替え対象の役の一覧を入れる。</summary>
    public void SetupCandidates(List<EndingActorSlot> slots)
    {
        // The list is copied, so later edits to the caller's list do not reach the pool. Null
        // becomes an empty list, which makes ChooseSlot return girlSlot.
        candidateSlots = slots != null ? new List<EndingActorSlot>(slots) : new List<EndingActorSlot>();
    }

    /// <summary>声を流すオーディオミキサーの出力先。</summary>
    public void SetAudioOutput(UnityEngine.Audio.AudioMixerGroup output)
    {
        // Only read by CreateVoiceSource during Spawn, so a change here reaches the voice only at
        // the next Spawn.
        audioOutput = output;
    }

    /// <summary>
    /// 場面に出す子の役を選ぶ。<see cref="ForcedGirlId"/>があればその子、無ければ
    /// <see cref="girlSlot"/>と<see cref="candidateSlots"/>のうち好感度がいちばん高い子。
    /// </summary>
    private EndingActorSlot ChooseSlot()
    {
        if (candidateSlots == null || candidateSlots.Count == 0)
        {
            return girlSlot;
        }

        // girlSlot goes in first, so it wins affection ties. Null entries and duplicates from the
        // candidate list are skipped.
        var pool = new List<EndingActorSlot>();
        if (girlSlot != null)
        {
            pool.Add(girlSlot);
        }
        foreach (var slot in candidateSlots)
        {
            if (slot != null && !pool.Contains(slot))
            {
                pool.Add(slot);
            }
        }

        EndingActorSlot best = null;
        int bestAffection = int.MinValue;
        foreach (var slot in pool)
        {
            var unit = slot.Unit;
            if (unit == null)
            {
                // Slots with no unit assigned cannot be chosen.
                continue;
            }

            // With ForcedGirlId set, the first slot whose unit Id matches is returned and
            // affection is ignored. If nothing matches, best stays null and girlSlot is returned.
            if (!string.IsNullOrEmpty(ForcedGirlId))
            {
                if (unit.Id == ForcedGirlId)
                {
                    return slot;
                }
                continue;
            }

            // Without save data every unit scores 0, so the first slot in the pool wins. Example:
            // girlSlot at 30 and candidates at 50 and 50 pick the first 50.
            int affection = SaveManager.Data != null ? SaveManager.Data.GetAffection(unit.Id) : 0;
            // ">" で比べる(同じ好感度なら先の役を選ぶ)。
            if (affection > bestAffection)
            {
                best = slot;
                bestAffection = affection;
            }
        }

        return best != null ? best : girlSlot;
    }

    /// <summary>
    /// 場面を作る。選んだ子の演出を表から決める。<br/>
    /// 演出が無い時や用意できない時は、場面を出さずに false を返す。
    /// </summary>
    public bool Spawn()
    {
        // 作り直す時は、今の場面を先に片づける(差し替え)。
        DespawnImmediateOrNot(Application.isPlaying);

        activeSlot = ChooseSlot();

        var girl = activeSlot != null ? activeSlot.Unit : null;
        // ForcedMotion takes priority over the table. With neither a forced motion nor a table,
        // motion is null and nothing is spawned.
        motion = ForcedMotion != null ? ForcedMotion : table != null ? table.Find(girl) : null;
        if (motion == null)
        {
            Debug.LogWarning($"{LogPrefix} 場面「{sceneId}」:{(girl != null ? girl.Id : "(子なし)")} の演出が表に無いので、場面は出しません。", this);
            return false;
        }

        // Parented without keeping world position, so the holder sits at this object's local
        // origin.
        holder = new GameObject("Scene_" + sceneId);
        holder.transform.SetParent(transform, false);

        var playbackGo = new GameObject("Playback");
        playbackGo.transform.SetParent(holder.transform, false);
        playback = playbackGo.AddComponent<FinisherPlayback>();

        // 決められている場合だけ着せる(無い時は選んでいる服のまま)。
        int outfit = OutfitSelection.FindIndexBySuffix(girl, outfitSuffix);
        // The index from FindIndexBySuffix is passed to BeginExternal whether or not it matched.
        // The warning fires only when a suffix was given and no outfit ended with it.
        if (!string.IsNullOrEmpty(outfitSuffix) && outfit < 0)
        {
            Debug.LogWarning($"{LogPrefix} 場面「{sceneId}」:{(girl != null ? girl.Id : "(子なし)")} に「〜{outfitSuffix}」の服が無いので、選んでいる服のままにします。", this);
        }

        // PlayVoice is handed over as the voice callback, so the motion's voices go through this
        // scene's source and volume scale.
        if (!playback.BeginExternal(motion, defaultPartner, girl, PlayVoice, outfit))
        {
            Debug.LogWarning($"{LogPrefix} 場面「{sceneId}」:演出「{motion.Id}」を用意できなかったので、場面は出しません。", this);
            // The half-built holder is torn down before returning, so a failed Spawn leaves no
            // objects behind.
            DespawnImmediateOrNot(Application.isPlaying);
            return false;
        }

        // Created only after BeginExternal succeeds. PlayVoice ignores calls while voiceSource is
        // null, so voice callbacks made before this point are dropped.
        voiceSource = CreateVoiceSource();
        bondVoices = CreateBondVoices(girl);

        // 相手役の頭は映像で隠せるよう、元の大きさを覚えておく。
        partnerHead = playback.EnemyHead;
        // Saved so ApplyPartnerHead can restore the head's original size after shrinking it.
        partnerHeadScale = partnerHead != null ? partnerHead.localScale : Vector3.one;

        // 映すのは Pose から。
        shown = true;
        // shown is set true only so that Hide does not return early. Hide then hides the playback,
        // clears the slot's hidden flag and stops the voice, so the scene stays hidden until the
        // first Pose.
        Hide();

        Debug.Log($"{LogPrefix} 場面「{sceneId}」:{(girl != null ? girl.Id : "(子なし)")} → 演出「{motion.Id}」(長さ {motion.GetDuration():F1}秒)", this);
        return true;
    }

    public void Despawn()
    {
        DespawnImmediateOrNot(Application.isPlaying);
    }

    /// <summary>
    /// 同じフレームで作り直す時(差し替え)に使う。Unity の<c>Destroy</c>は
    /// フレームの終わりに片づくので、古い場面がそのフレームの間まだ残ってしまう。
    /// </summary>
    public void DespawnImmediate()
    {
        // Passing false forces DestroyImmediate even in play mode, so the old holder is gone
        // before a new one is built in the same frame.
        DespawnImmediateOrNot(false);
    }

    // ----- 再生 -----

    /// <summary>
    /// 演出の<paramref name="time"/>秒の場面を出す。<br/>
    /// <paramref name="playVoices"/> でも、ゲームが実行中でない時は<b>声を鳴らさない</b>。
    /// </summary>
    public void Pose(float time, bool playVoices, bool hidePartnerHead)
    {
        // Full voice volume, with the motion's own voices.
        Pose(time, playVoices, hidePartnerHead, 1f);
    }

    /// <summary>
    /// <paramref name="voiceScale"/>は、声の大きさに掛ける比(0〜1)。
    /// </summary>
    public void Pose(float time, bool playVoices, bool hidePartnerHead, float voiceScale)
    {
        // Uses the motion's own voices rather than the bond lines.
        Pose(time, playVoices, hidePartnerHead, voiceScale, false);
    }

    /// <summary>
    /// <paramref name="bondVoice"/>が<c>true</c>で絆の一言がある時は、声を<b>この子の絆の一言</b>に
    /// 変える。その時は演出のほうの声は鳴らさない。
    /// </summary>
    public void Pose(float time, bool playVoices, bool hidePartnerHead, float voiceScale, bool bondVoice)
    {
        if (playback == null)
        {
            return;
        }

        voiceScale = Mathf.Clamp01(voiceScale);
        // Volume is rewritten only when the scale changes. Example: a base of 0.8 and a scale of
        // 0.5 give 0.4, and PlayVoice applies the same product to each new clip.
        if (!Mathf.Approximately(voiceScale, this.voiceScale))
        {
            this.voiceScale = voiceScale;
            if (voiceSource != null)
            {
                voiceSource.volume = voiceBaseVolume * voiceScale;
            }
        }

        // The first Pose after Spawn or Hide shows the model and hides the slot's own body, and
        // does this once per transition.
        if (!shown)
        {
            shown = true;
            playback.SetVisible(true);
            if (activeSlot != null)
            {
                activeSlot.SetSceneHidden(true);
            }
        }

        ApplyFaceOverride(time);

        // 絆の一言を使う時は、演出の声を止めて絆の一言だけを進める。
        bool playable = playVoices && Application.isPlaying;
        bool useBondVoice = bondVoice && bondVoices != null;

        // With the bond voice active, Seek still moves the motion but keeps its own voices off.
        // The sequencer is then advanced to the same time instead.
        playback.Seek(time, playable && !useBondVoice);
        if (playable && useBondVoice)
        {
            bondVoices.Update(time);
        }

        // The head scale and the markers are applied after Seek, so they follow this frame's pose.
        ApplyPartnerHead(hidePartnerHead);
        UpdateMarkers();
    }

    public void Hide()
    {
        if (!shown)
        {
            return;
        }

        shown = false;
        if (playback != null)
        {
            playback.SetVisible(false);
        }

        if (activeSlot != null)
        {
            activeSlot.SetSceneHidden(false);
        }

        // Stops any line still playing so it does not run on while the scene is hidden.
        if (voiceSource != null)
        {
            voiceSource.Stop();
        }
    }

    // ----- 声 -----

    private void PlayVoice(AudioClip clip, float volume, float pitch)
    {
        // This guard also covers sequencer callbacks, since CreateBondVoices routes them here.
        if (!Application.isPlaying || voiceSource == null || clip == null)
        {
            return;
        }

        voiceSource.pitch = pitch;
        // The unscaled volume is kept so that a later voiceScale change in Pose can recompute the
        // source volume.
        voiceBaseVolume = volume;
        voiceSource.volume = volume * voiceScale;
        voiceSource.clip = clip;
        voiceSource.Play();
    }

    /// <summary>
    /// その子の絆モーションのうち、その子の声が入っている最初の物。無ければ null。
    /// </summary>
    public static FinisherDefinition FindBondVoiceMotion(UnitData girl)
    {
        // Walks the catalog entries in order and returns the first motion whose ally voice steps
        // yield a sequencer. The Create call with neutral settings serves only as that test and is
        // then discarded.
        var catalog = BondMotionCatalog.Get();
        if (catalog == null || girl == null)
        {
            return null;
        }

        var entries = new List<BondMotionEntry>();
        catalog.CollectFor(girl, entries);
        for (int i = 0; i < entries.Count; i++)
        {
            var motion = entries[i].Motion;
            if (motion != null && FinisherVoiceSequencer.Create(motion.AllyVoiceSteps, 1f, 1f, 0f, Vector3.zero) != null)
            {
                return motion;
            }
        }
        return null;
    }

    private FinisherVoiceSequencer CreateBondVoices(UnitData girl)
    {
        var motion = FindBondVoiceMotion(girl);
        if (motion == null)
        {
            return null;
        }

        // 高さは、絆モーションの設定があればその子の声の設定に合わせる。
        float basePitch = motion.AllyUseVoiceSetPitch && girl.VoiceSet != null && girl.VoiceSet.Pitch > 0f
            ? girl.VoiceSet.Pitch
            : 1f;

        // girl is non-null here, because FindBondVoiceMotion returns null for a null girl.
        // Example: with the flag on and a VoiceSet pitch of 1.2, lines play at 1.2; a zero or
        // missing pitch falls back to 1.
        var voices = FinisherVoiceSequencer.Create(
            motion.AllyVoiceSteps, motion.AllyVoiceVolume, basePitch, motion.AllyVoiceStepGap, Vector3.zero);
        // Steps go to PlayVoice, so they share the one source, the volume scale and the play-mode
        // check.
        voices?.SetSink(PlayVoice);
        return voices;
    }

    private AudioSource CreateVoiceSource()
    {
        var voiceGo = new GameObject("Voice");
        // Parented under the holder, so it is destroyed with the scene. Spawn calls this only
        // after the holder exists.
        voiceGo.transform.SetParent(holder.transform, false);

        var source = voiceGo.AddComponent<AudioSource>();
        // Clips start only through PlayVoice.
        source.playOnAwake = false;
        source.spatialBlend = 0f; // 2D
        // Uses whatever group SetAudioOutput stored before this Spawn.
        source.outputAudioMixerGroup = audioOutput;
        return source;
    }

    // ----- 気持ちの表情 -----

    /// <summary>
    /// 場面が始まってからの時刻で、始めの表情からあとの表情へ重みを移す。
    /// </summary>
    private void ApplyFaceOverride(float time)
    {
        // When the override is off, the motion's own emotion faces play unchanged.
        if (!overrideFace)
        {
            return;
        }

        // 始めの気持ちの表情からあとの気持ちの表情へ、laterFaceStart 秒から
        // laterFaceBlend 秒かけて移る(0 から 1 の比で重ねる)。
        float progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((time - laterFaceStart) / laterFaceBlend));

        // Example with the defaults: at time 7.5, (7.5 - 6) / 3 = 0.5 and SmoothStep gives 0.5, so
        // the first face gets weight 0.425 and the later face 0.45. Before 6 s progress is 0, and
        // after 9 s it is 1.
        playback.SetAllyFaceOverride(
            firstFace, firstFaceWeight * (1f - progress),
            laterFace, laterFaceWeight * progress, overrideStrength);
    }

    /// <summary>
    /// Original partner head scale, captured in Spawn.
    /// </summary>
    private Vector3 partnerHeadScale = Vector3.one;

    private void ApplyPartnerHead(bool hidden)
    {
        if (partnerHead != null)
        {
            // Hiding shrinks the head to 0.001 of its saved size instead of disabling it. Showing
            // restores the size captured in Spawn.
            partnerHead.localScale = hidden ? partnerHeadScale * 0.001f : partnerHeadScale;
        }
    }

    private void UpdateMarkers()
    {
        // 相手役の目:頭の骨から、顔の向きで右へ・上へ・前へずらした所。
        if (partnerEyeMarker != null && partnerHead != null)
        {
            // The offset and the marker's rotation both come from the partner's face rotation, so
            // eyeSide, eyeUp and eyeForward are relative to the face.
            var rotation = playback.EnemyFaceRotation;
            partnerEyeMarker.SetPositionAndRotation(
                partnerHead.position + rotation * new Vector3(eyeSide, eyeUp, eyeForward), rotation);
        }

        // その子の顔:頭の骨から、顔の向きで上へずらした所。
        var face = playback.AllyHead;
        var faceRotation = playback.AllyFaceRotation;
        var facePosition = Vector3.zero;
        // Without an ally head, the face, face-front and chest markers keep their last positions,
        // and the zero facePosition is never used.
        bool hasFace = face != null;
        if (hasFace)
        {
            facePosition = face.position + faceRotation * Vector3.up * faceUp;
        }

        if (girlFaceMarker != null && hasFace)
        {
            girlFaceMarker.SetPositionAndRotation(facePosition, faceRotation);
        }

        if (girlFaceFrontMarker != null && hasFace)
        {
            // 顔の目印から前へ離した所に置き、顔の方を向ける。
            var position = facePosition + faceRotation * Vector3.forward * faceFrontDistance;
            var toFace = facePosition - position;
            // ほぼ真上か真下から顔を見る時は、ひっくり返らないよう、その子の上を上にする。
            var up = Mathf.Abs(Vector3.Dot(toFace.normalized, Vector3.up)) > 0.98f
                ? faceRotation * Vector3.up
                : Vector3.up;
            // A dot product of 0.98 means within about 11 degrees of vertical, where world up
            // nearly lines up with the view direction.
            girlFaceFrontMarker.SetPositionAndRotation(position, Quaternion.LookRotation(toFace, up));
        }

        // When no pair center is available, both the center and chest markers keep their last
        // positions.
        if (playback.TryGetPairCenter(out var center))
        {
            if (centerMarker != null)
            {
                centerMarker.position = center;
            }

            // 胸は、2人の真ん中と、その子の顔を結んだ間。
            if (chestMarker != null && hasFace)
            {
                // The midpoint of the pair center and the face marker position.
                chestMarker.position = Vector3.Lerp(center, facePosition, 0.5f);
            }
        }
    }

    private void DespawnImmediateOrNot(bool deferred)
    {
        // The slot is restored only while shown, because Hide has already restored it otherwise.
        if (shown && activeSlot != null)
        {
            activeSlot.SetSceneHidden(false);
        }

        if (holder != null)
        {
            if (deferred)
            {
                // In play mode destruction waits for the end of the frame. DestroyImmediate is
                // used in edit mode, where Destroy is not allowed.
                Destroy(holder);
            }
            else
            {
                DestroyImmediate(holder);
            }
        }

        // All references are cleared even when there was no holder, so HasModel turns false and
        // Pose returns early afterwards.
        holder = null;
        playback = null;
        voiceSource = null;
        bondVoices = null;
        motion = null;
        partnerHead = null;
        shown = false;
        activeSlot = null;
    }

    private void OnDestroy()
    {
        // Keeps the slot's body from staying hidden when this component is destroyed mid-scene.
        DespawnImmediateOrNot(Application.isPlaying);
    }
}
