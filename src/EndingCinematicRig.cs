/*
 * Runs an ending cinematic whose PlayableDirector is stepped by hand rather than by Unity's clock.
 * Prepare picks a unit for each actor slot and spawns slot models, crowds and motion scenes. It
 * then points the animation tracks at the spawned Animators, sends the camera to a render texture
 * and rebuilds the graph. Play starts from time zero, and timeline tracks push values through the
 * Apply methods to the view. Subtitle and voice progress is tracked by line index, so text is
 * rebuilt and a voice plays only when the index changes. StopAndClear undoes what Prepare spawned
 * and changed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using UnityEngine.Timeline;

/// <summary>
/// エンドの映像(トラック群)の実行係。出す役を決めてモデルを並べ、PlayableDirector を手動で動かす。
/// 画面(フェード・題名・黒い帯・字幕)と声は、届いた値をそのまま表示の側へ渡す。
/// </summary>
public class EndingCinematicRig : MonoBehaviour
{
    /// <summary>
    /// Placeholder in story text that FillSceneGirlName replaces with the display name of the first
    /// motion scene's active slot unit.
    /// </summary>
    public const string SceneGirlToken = "{girl}";

    [SerializeField] private PlayableDirector director;
    [SerializeField] private Camera shotCamera;
    [SerializeField] private Transform markerRoot;
    /// <summary>
    /// Resolved in list order by Prepare; the same list is also scanned by IsFixedElsewhere and
    /// RebindAnimationTracks.
    /// </summary>
    [SerializeField] private List<EndingActorSlot> actors = new List<EndingActorSlot>();
    [Tooltip("【EC-5】群れ(ADAM など)。映像の始めにモデルを複製し、終わったら片付ける")]
    [SerializeField] private List<EndingCrowd> crowds = new List<EndingCrowd>();
    [Tooltip("【EX-1】場面(フィニッシャーや絆モーションの中身を流す所)。役のモデルを入れた後に、モデルを作って隠しておく")]
    [SerializeField] private List<EndingMotionScene> motionScenes = new List<EndingMotionScene>();
    [SerializeField] private EndingLightGroup lightGroup;
    [Tooltip("上下の黒い帯の太さ(画面の高さの割合。画面のトラックで変えない時の値)。仮置き")]
    [SerializeField, Range(0f, 0.3f)] private float defaultLetterbox = 0.11f;
    [Tooltip("会話の声を鳴らす AudioSource(出口は MainMixer の SE)")]
    [SerializeField] private AudioSource voiceSource;
    [Tooltip("【HE-2】「仲間にしたボス」「部隊編成」の役に入れない子(例:ハッピーエンドで敵として声だけ出るイリーナ)")]
    [SerializeField] private List<UnitData> excludedUnits = new List<UnitData>();

    private StoryEventData eventData;
    private UnitData actorOwner;
    private UnitData defaultOwner;
    private StoryCatalog storyCatalog;
    private EndingCinematicView view;
    /// <summary>
    /// Cache from name to Transform of markerRoot's descendants; for duplicate names the first one
    /// returned by GetComponentsInChildren is kept.
    /// </summary>
    private readonly Dictionary<string, Transform> markers = new Dictionary<string, Transform>();
    /// <summary>
    /// Holds the Animator each AnimationTrack had the first time it was seen, so later Prepare
    /// calls can still match it to a slot after the live binding was changed.
    /// </summary>
    private readonly Dictionary<AnimationTrack, Animator> placeholderBindings = new Dictionary<AnimationTrack, Animator>();
    private string titleText = string.Empty;
    private bool started;
    /// <summary>
    /// -2 means the subtitle has not been touched yet, so the first call with no visible line still
    /// calls ClearSubtitle; -1 means it is already cleared.
    /// </summary>
    private int shownLine = -2;
    private int voicedLine = -1;

    public PlayableDirector Director => director;
    public Camera ShotCamera => shotCamera;
    public IReadOnlyList<EndingActorSlot> Actors => actors;
    public IReadOnlyList<EndingCrowd> Crowds => crowds;
    public IReadOnlyList<EndingMotionScene> MotionScenes => motionScenes;
    public EndingLightGroup LightGroup => lightGroup;
    public float DefaultLetterbox => defaultLetterbox;
    public StoryEventData EventData => eventData;
    /// <summary>トラック群の長さ(秒)</summary>
    public double Duration => director != null ? director.duration : 0d;
    /// <summary>終わりに着いたか</summary>
    public bool IsFinished => started && director != null && director.time >= director.duration - 0.02;

    /// <summary>
    /// 映像に使う部品をまとめて届ける。
    /// </summary>
    public void Setup(PlayableDirector newDirector, Camera newCamera, Transform newMarkerRoot,
                      List<EndingActorSlot> newActors, EndingLightGroup newLightGroup,
                      AudioSource newVoiceSource)
    {
        director = newDirector;
        shotCamera = newCamera;
        markerRoot = newMarkerRoot;
        actors = newActors;
        lightGroup = newLightGroup;
        voiceSource = newVoiceSource;
    }

    /// <summary>
    /// 役に入れない子を届ける。
    /// </summary>
    public void SetExcludedUnits(List<UnitData> units) => excludedUnits = units ?? new List<UnitData>();

    /// <summary>
    /// 群れを届ける。
    /// </summary>
    public void SetCrowds(List<EndingCrowd> newCrowds) => crowds = newCrowds;

    /// <summary>
    /// 場面を届ける。
    /// </summary>
    public void SetMotionScenes(List<EndingMotionScene> newScenes) => motionScenes = newScenes ?? new List<EndingMotionScene>();

    /// <summary>
    /// 映像を動かせる状態に入る時に届けられる。出す役を決め、モデルを並べ、カメラと照明を整える。
    /// </summary>
    public void Prepare(StoryEventData data, StoryCatalog catalog, EndingCinematicView screen,
                        RenderTexture target, Scene setScene, UnitData ownerOverride = null,
                        UnitData fallbackOwner = null)
    {
        // For EventOwner slots, ownerOverride wins over the event's Owner, which wins over
        // fallbackOwner (see ResolveUnit).
        eventData = data;
        actorOwner = ownerOverride;
        defaultOwner = fallbackOwner;
        storyCatalog = catalog;
        view = screen;
        // Resetting the trackers lets the first line of a new run show and voice even when its
        // index equals the last line of the previous run.
        shownLine = -2;
        voicedLine = -1;
        started = false;

        // The marker cache is rebuilt from the current markerRoot on every Prepare.
        CollectMarkers();

        // Each slot's unit is resolved before its Spawn. Story voices are only handed over when
        // Spawn reports that a model exists.
        foreach (EndingActorSlot slot in actors)
        {
            if (slot == null) continue;
            UnitData unit = ResolveUnit(slot);
            slot.SetAudioOutput(voiceSource != null ? voiceSource.outputAudioMixerGroup : null);
            bool hasModel = slot.Spawn(unit, shotCamera != null ? shotCamera.transform : null);
            slot.SetStoryVoices(hasModel && storyCatalog != null ? storyCatalog.FindVoices(unit) : null);
            Debug.Log($"[エンドの映像] 役「{slot.SlotId}」:{(hasModel ? unit.Id : "出さない")}", this);
        }

        foreach (EndingCrowd crowd in crowds)
        {
            if (crowd == null) continue;
            if (crowd.Spawn())
                Debug.Log($"[エンドの映像] 群れ「{crowd.name}」:{crowd.SpawnedCount}体", this);
        }

        // Motion scenes spawn after slots and crowds and before the track rebinding.
        foreach (EndingMotionScene scene in motionScenes)
        {
            if (scene == null) continue;
            scene.SetAudioOutput(voiceSource != null ? voiceSource.outputAudioMixerGroup : null);
            scene.Spawn();
        }

        // Must run after slot spawning, because it reads each slot's HasModel and ModelAnimator.
        RebindAnimationTracks();

        if (lightGroup != null)
            lightGroup.Collect(setScene);

        if (shotCamera != null)
        {
            // A null target turns the camera off rather than letting it draw to the screen.
            shotCamera.targetTexture = target;
            shotCamera.enabled = target != null;
        }

        if (director != null)
        {
            // In Manual mode the director does not advance by itself; its time must be driven from
            // outside. RebuildGraph makes the bindings changed above take effect.
            director.timeUpdateMode = DirectorUpdateMode.Manual;
            director.extrapolationMode = DirectorWrapMode.None;
            director.playOnAwake = false;
            director.RebuildGraph();
        }
    }

    /// <summary>
    /// 題名の文を届ける。
    /// </summary>
    public void SetTitle(string text) => titleText = text ?? string.Empty;

    /// <summary>
    /// 再生を始める(経過時間ゼロから動かす)。
    /// </summary>
    public void Play()
    {
        // Without a director, started stays false, so IsFinished stays false too.
        if (director == null) return;
        started = true;
        director.time = 0f;
        director.Play();
    }

    /// <summary>
    /// 再生を止め、声を止め、カメラを切り、モデルを片付け、照明を戻す。
    /// </summary>
    public void StopAndClear()
    {
        // Tear-down mirrors Prepare. placeholderBindings is kept, so the next Prepare can still
        // find each track's slot.
        if (director != null) director.Stop();
        if (voiceSource != null) voiceSource.Stop();
        if (shotCamera != null)
        {
            shotCamera.targetTexture = null;
            shotCamera.enabled = false;
        }
        foreach (EndingActorSlot slot in actors)
        {
            if (slot != null) slot.Despawn();
        }
        foreach (EndingCrowd crowd in crowds)
        {
            if (crowd != null) crowd.Despawn();
        }
        foreach (EndingMotionScene scene in motionScenes)
        {
            if (scene != null) scene.Despawn();
        }
        if (lightGroup != null) lightGroup.Restore();
    }

    /// <summary>
    /// 名前で標識(目印の場所)を探す(分からない時は <c>null</c>)。
    /// </summary>
    public Transform FindMarker(string markerName)
    {
        // Fills the cache lazily if it is empty; a root with no children is scanned again on every
        // call.
        if (markers.Count == 0) CollectMarkers();
        // Null or empty names return null before the lookup, since Dictionary.TryGetValue throws
        // on a null key.
        return string.IsNullOrEmpty(markerName) || !markers.TryGetValue(markerName, out Transform marker) ? null : marker;
    }

    /// <summary>
    /// 幕トラックの値(率)を届ける。負の値は触らない。
    /// </summary>
    public void ApplyScreen(float fade, float titleAlpha, float letterbox)
    {
        // A negative value leaves that channel alone. For example, ApplyScreen(-1, 0.5, -1) only
        // shows the stored title text at alpha 0.5.
        if (view == null) return;
        if (fade >= 0f) view.SetFade(fade);
        if (titleAlpha >= 0f) view.SetTitle(titleText, titleAlpha);
        if (letterbox >= 0f) view.SetLetterbox(letterbox);
    }

    /// <summary>乱れトラックの強さを届ける(範囲は表示の側で切る)</summary>
    public void ApplyNoise(float strength)
    {
        if (view != null) view.SetNoise(strength);
    }

    /// <summary>白のトラックの値を届ける(範囲は表示の側で切る)</summary>
    public void ApplyWhite(float alpha)
    {
        if (view != null) view.SetWhite(alpha);
    }

    /// <summary>まぶたの値を届ける(範囲は表示の側で切る)</summary>
    public void ApplyEyelid(float closed)
    {
        if (view != null) view.SetEyelid(closed);
    }

    /// <summary>
    /// 字幕トラックの値(会話の番号と透き)を届ける。番号が変わった会話の先頭で声を鳴らす。
    /// </summary>
    public void ApplySubtitle(int lineIndex, float alpha, bool playVoice)
        => ApplySubtitle(lineIndex, alpha, playVoice, false);

    /// <summary>
    /// 字幕トラックの値を、字幕の置き場(中央かどうか)も決めて届ける。
    /// </summary>
    public void ApplySubtitle(int lineIndex, float alpha, bool playVoice, bool centered)
    {
        // Layout is only set when a line is about to be visible.
        StoryLine line = GetLine(lineIndex);
        if (view != null && line != null && alpha > 0f) view.SetSubtitleLayout(centered);
        // An out-of-range index or zero alpha hides the subtitle, and ClearSubtitle is skipped
        // when it is already cleared. voicedLine is not reset here, so a line that fades out and
        // back in is not voiced again unless another line was voiced in between.
        if (line == null || alpha <= 0f)
        {
            if (view != null && shownLine != -1) view.ClearSubtitle();
            shownLine = -1;
            return;
        }
        if (view != null)
        {
            // Speaker name and text are rebuilt only when the index changes, while alpha is pushed
            // on every call. A line with no Speaker gets an empty name and passes true as the last
            // argument.
            if (shownLine != lineIndex)
            {
                view.SetSubtitleText(
                    line.Speaker != null ? Loc.GetDisplayName(line.Speaker) : string.Empty,
                    FillSceneGirlName(Loc.GetStory(line.TextKey)),
                    line.Speaker == null);
            }
            view.SetSubtitleAlpha(alpha);
        }
        shownLine = lineIndex;
        // A voice plays once per new index and only in play mode, so evaluating the timeline
        // outside play mode stays silent.
        if (playVoice && voicedLine != lineIndex && Application.isPlaying)
        {
            voicedLine = lineIndex;
            PlayVoice(line);
        }
    }

    /// <summary>
    /// 文の中の <see cref="SceneGirlToken"/> を、場面の役の名前に置き換える。
    /// 埋める役が出ていない時は空にする。
    /// </summary>
    private string FillSceneGirlName(string text)
    {
        // Takes the first motion scene whose active slot has a unit. If there is none, the token
        // becomes empty: "Hi {girl}" turns into "Hi ".
        if (string.IsNullOrEmpty(text) || !text.Contains(SceneGirlToken))
            return text;
        UnitData girl = null;
        foreach (EndingMotionScene scene in motionScenes)
        {
            if (scene != null && scene.ActiveSlot != null && scene.ActiveSlot.Unit != null)
            {
                girl = scene.ActiveSlot.Unit;
                break;
            }
        }
        return text.Replace(SceneGirlToken, girl != null ? Loc.GetDisplayName(girl) : string.Empty);
    }

    /// <summary>
    /// <paramref name="lineIndex"/> 文目の会話を返す(無い、負は <c>null</c>)。
    /// </summary>
    public StoryLine GetLine(int lineIndex)
    {
        // A null eventData, a negative index or an index at or past Lines.Count all give null.
        if (eventData == null || lineIndex < 0 || lineIndex >= eventData.Lines.Count) return null;
        return eventData.Lines[lineIndex];
    }

    private void PlayVoice(StoryLine line)
    {
        // A line whose Voice equals the literal checked here stays silent. A non-empty Voice
        // selects a named phrase, and an empty one picks a clip by the line's Expression.
        if (voiceSource == null || line.Speaker == null || storyCatalog == null || line.Voice == "なし") return;
        StoryVoiceSet set = storyCatalog.FindVoices(line.Speaker);
        if (set == null) return;
        AudioClip clip;
        bool picked = !string.IsNullOrEmpty(line.Voice)
            ? set.TryGetPhrase(line.Voice, out clip)
            : set.TryPick(line.Expression, null, out clip);
        if (!picked || clip == null) return;

        // Pitch and volume come from the speaker's VoiceSet and fall back to 1 when it has none.
        VoiceSet voice = line.Speaker.VoiceSet;
        voiceSource.pitch = voice != null ? voice.Pitch : 1f;
        voiceSource.volume = voice != null ? voice.Volume : 1f;
        voiceSource.clip = clip;
        voiceSource.Play();
    }

    private void CollectMarkers()
    {
        markers.Clear();
        if (markerRoot == null) return;
        // Passing true includes inactive markers; markerRoot itself is skipped.
        foreach (Transform child in markerRoot.GetComponentsInChildren<Transform>(true))
        {
            if (child != markerRoot && !markers.ContainsKey(child.name)) markers.Add(child.name, child);
        }
    }

    private UnitData ResolveUnit(EndingActorSlot slot)
    {
        // Sources not listed use FixedUnit. The result may be null, for example when no boss
        // matches the order.
        switch (slot.Source)
        {
            case EndingActorSource.EventOwner:
                if (actorOwner != null) return actorOwner;
                // Example: with no override and a null event Owner, fallbackOwner is used.
                return eventData != null && eventData.Owner != null ? eventData.Owner : defaultOwner;
            case EndingActorSource.UnlockedBoss:
                return FindUnlockedBoss(slot.BossOrder);
            case EndingActorSource.SquadMember:
                return FindSquadMember(slot.BossOrder);
            default:
                return slot.FixedUnit;
        }
    }

    /// <summary>
    /// アンロック済みのボスを名簿の順に拾い、<paramref name="order"/> 番目を返す
    /// (固定の役に使われている子と、入れない子は除く)。
    /// </summary>
    private UnitData FindUnlockedBoss(int order)
    {
        // order counts only units that pass every filter. With the roster [A unlocked, B locked, C
        // unlocked], order 1 gives C. Skipping units held by Fixed slots keeps a unit from
        // appearing twice.
        ForceConfig forceConfig = storyCatalog != null ? storyCatalog.ForceConfig : null;
        if (forceConfig == null) return null;
        int index = 0;
        foreach (UnitData unit in forceConfig.BuildRoster())
        {
            if (unit is BossData && SaveManager.Data.IsBossUnlocked(unit.Id)
                && !IsFixedElsewhere(unit) && !IsExcluded(unit))
            {
                if (index == order) return unit;
                index++;
            }
        }
        return null;
    }

    /// <summary>
    /// 部隊の子を順に拾い、足りない時は持っている子を後から足して、<paramref name="order"/> 番目を返す
    /// (固定の役に使われている子と、入れない子は除く)。足りない時は空。
    /// </summary>
    private UnitData FindSquadMember(int order)
    {
        // Squad members come first, and owned roster units are added only when the squad is too
        // short. Contains keeps each unit once. Example: two eligible members and order 3 means
        // owned units are appended until index 3 exists; otherwise the result is null.
        ForceConfig forceConfig = storyCatalog != null ? storyCatalog.ForceConfig : null;
        if (forceConfig == null) return null;
        var members = new List<UnitData>();
        foreach (UnitData unit in SquadService.GetMembers(forceConfig))
        {
            if (unit != null && !IsFixedElsewhere(unit) && !IsExcluded(unit) && !members.Contains(unit))
                members.Add(unit);
        }
        if (members.Count <= order)
        {
            foreach (UnitData unit in forceConfig.BuildOwnedRoster())
            {
                if (unit != null && !IsFixedElsewhere(unit) && !IsExcluded(unit) && !members.Contains(unit))
                    members.Add(unit);
            }
        }
        return order < members.Count ? members[order] : null;
    }

    private bool IsExcluded(UnitData unit) => excludedUnits != null && excludedUnits.Contains(unit);

    /// <summary>
    /// Only slots with Fixed source are checked; units picked by other UnlockedBoss or SquadMember
    /// slots are not counted.
    /// </summary>
    private bool IsFixedElsewhere(UnitData unit)
    {
        foreach (EndingActorSlot slot in actors)
        {
            if (slot != null && slot.Source == EndingActorSource.Fixed && slot.FixedUnit == unit)
                return true;
        }
        return false;
    }

    /// <summary>
    /// 役の置き台(Placeholder)に束ねられたアニメーショントラックを、置かれたモデルのアニメーターへ束ね直す
    /// (モデルが無い役は束ねを外す)。
    /// </summary>
    private void RebindAnimationTracks()
    {
        // Returns early when the director has no asset; tracks that are not AnimationTracks are
        // skipped.
        if (director == null || director.playableAsset == null) return;
        foreach (PlayableBinding binding in director.playableAsset.outputs)
        {
            var track = binding.sourceObject as AnimationTrack;
            if (track == null) continue;
            var bound = director.GetGenericBinding(track) as Animator;
            // After the first pass the live binding is a model Animator or null, which no longer
            // equals any Placeholder, so the recorded Animator is used instead.
            if (placeholderBindings.TryGetValue(track, out Animator original)) bound = original;
            else placeholderBindings[track] = bound;
            // A slot is found by the Animator its track was first bound to. Tracks bound to
            // anything other than a slot's Placeholder are left alone.
            EndingActorSlot slot = actors.Find(a => a != null && a.Placeholder != null && a.Placeholder == bound);
            if (slot == null) continue;
            // When a slot has no model, the track is bound to nothing, so it drives no Animator.
            director.SetGenericBinding(track, slot.HasModel ? slot.ModelAnimator : null);
        }
    }
}
